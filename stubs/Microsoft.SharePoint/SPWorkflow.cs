// Stands in for Microsoft.SharePoint.Workflow (SPWorkflowAssociation, SPWorkflow, SPWorkflowTemplate, SPWorkflowManager, tasks): workflow associations and instances held in memory; the stand-in runs no workflow engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Workflow
{
    [Flags]
    public enum SPWorkflowState { None = 0, Locked = 1, Running = 2, Completed = 4, Cancelled = 8, Expiring = 16, Expired = 32, Faulting = 64, Terminated = 128, Suspended = 256, Orphaned = 512, HasNewEvents = 1024, NotStarted = 2048, All = 4095 }

    public enum SPWorkflowAssociationType { List = 0, ListContentType = 1, SiteContentType = 2, Web = 3 }

    /// <summary>A workflow template installed in the farm.</summary>
    public class SPWorkflowTemplate
    {
        internal SPWorkflowTemplate(Guid id, string name) { Id = id; Name = name; BaseId = id; }
        public Guid Id { get; private set; }
        public Guid BaseId { get; private set; }
        public string Name { get; private set; }
        public string Description { get; set; }
        public bool IsDeclarative { get; set; }
        public bool AllowManual { get; set; } = true;
        public bool AutoStartCreate { get; set; }
        public bool AutoStartChange { get; set; }
        public string AssociationData { get; set; }
    }

    public class SPWorkflowTemplateCollection : SPStubCollection<SPWorkflowTemplate>
    {
        /// <summary>
        /// Templates here come from this fixed, shared set of five built in code, not from what is
        /// installed in a farm, so any template added or changed is seen by every caller.
        /// </summary>
        internal static readonly SPWorkflowTemplateCollection Instance = Create();
        private static SPWorkflowTemplateCollection Create()
        {
            SPWorkflowTemplateCollection c = new SPWorkflowTemplateCollection();
            c.Items.Add(new SPWorkflowTemplate(new Guid("c6964bff-bf8d-41ac-ad5e-b61ec111731c"), "Approval - SharePoint 2010"));
            c.Items.Add(new SPWorkflowTemplate(new Guid("46c389a4-6e18-476c-aa17-289b0c79fb8f"), "Collect Feedback - SharePoint 2010"));
            c.Items.Add(new SPWorkflowTemplate(new Guid("2f213931-3b93-4f81-b021-3022434a3114"), "Collect Signatures - SharePoint 2010"));
            c.Items.Add(new SPWorkflowTemplate(new Guid("dd19a800-37c1-43c0-816d-f8eb5f4a4145"), "Disposition Approval"));
            c.Items.Add(new SPWorkflowTemplate(new Guid("00000000-0000-0000-0000-000000000001"), "Three-state"));
            return c;
        }
        public SPWorkflowTemplate this[Guid id] { get { return Items.FirstOrDefault(t => t.Id == id); } }
        /// <summary>
        /// The culture argument is ignored in this stub, and the name is matched case-insensitively
        /// only against the fixed names above, unlike SharePoint, which can also resolve a template
        /// by its localized name for that culture.
        /// </summary>
        public SPWorkflowTemplate GetTemplateByName(string templateName, System.Globalization.CultureInfo fallbackCulture) { return Items.FirstOrDefault(t => string.Equals(t.Name, templateName, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>A workflow bound to a list, content type or web.</summary>
    public class SPWorkflowAssociation
    {
        private SPWorkflowAssociation(SPWorkflowTemplate template, string name, SPWorkflowAssociationType type)
        {
            BaseTemplate = template; Name = name; Id = Guid.NewGuid(); BaseId = template.BaseId; Enabled = true; AllowManual = template.AllowManual;
            AssociationType = type; Created = DateTime.UtcNow; Modified = Created; IsDeclarative = template.IsDeclarative;
        }

        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            SPWorkflowAssociation a = new SPWorkflowAssociation(template, name, SPWorkflowAssociationType.List);
            a.SetTaskList(taskList); a.SetHistoryList(historyList);
            return a;
        }

        public static SPWorkflowAssociation CreateListContentTypeAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            SPWorkflowAssociation a = new SPWorkflowAssociation(template, name, SPWorkflowAssociationType.ListContentType);
            a.SetTaskList(taskList); a.SetHistoryList(historyList);
            return a;
        }

        public static SPWorkflowAssociation CreateSiteContentTypeAssociation(SPWorkflowTemplate template, string name, string strTaskList, string strHistoryList)
        {
            SPWorkflowAssociation a = new SPWorkflowAssociation(template, name, SPWorkflowAssociationType.SiteContentType);
            a.TaskListTitle = strTaskList; a.HistoryListTitle = strHistoryList;
            return a;
        }

        public Guid Id { get; internal set; }
        public Guid BaseId { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public SPWorkflowTemplate BaseTemplate { get; private set; }
        public SPWorkflowAssociationType AssociationType { get; private set; }
        public string AssociationData { get; set; }
        public bool Enabled { get; set; }
        public bool AllowManual { get; set; }
        public bool AutoStartCreate { get; set; }
        public bool AutoStartChange { get; set; }
        public bool IsDeclarative { get; private set; }
        public bool LockItem { get; set; }
        public DateTime Created { get; private set; }
        public DateTime Modified { get; internal set; }
        public Guid TaskListId { get; private set; }
        public Guid HistoryListId { get; private set; }
        public string TaskListTitle { get; set; }
        public string HistoryListTitle { get; set; }
        public SPList ParentList { get; internal set; }
        public SPContentType ParentContentType { get; internal set; }
        public SPWeb ParentWeb { get { return ParentList != null ? ParentList.ParentWeb : ParentContentType != null ? ParentContentType.ParentWeb : null; } }
        public SPSite ParentSite { get { SPWeb w = ParentWeb; return w == null ? null : w.Site; } }
        public string InstantiationUrl { get; set; }

        public void SetTaskList(SPList list) { if (list != null) { TaskListId = list.ID; TaskListTitle = list.Title; } }
        public void SetHistoryList(SPList list) { if (list != null) { HistoryListId = list.ID; HistoryListTitle = list.Title; } }
    }

    /// <summary>The workflow associations of a list or content type.</summary>
    public class SPWorkflowAssociationCollection : SPStubCollection<SPWorkflowAssociation>
    {
        private readonly SPList _list;
        private readonly SPContentType _contentType;

        internal SPWorkflowAssociationCollection(SPList list, SPContentType contentType) { _list = list; _contentType = contentType; }

        public SPWorkflowAssociation this[Guid associationId] { get { return Items.FirstOrDefault(a => a.Id == associationId); } }

        public SPWorkflowAssociation GetAssociationByName(string associationName, System.Globalization.CultureInfo fallbackCulture)
        {
            return Items.FirstOrDefault(a => string.Equals(a.Name, associationName, StringComparison.OrdinalIgnoreCase));
        }

        public SPWorkflowAssociation GetAssociationByBaseID(Guid baseId) { return Items.FirstOrDefault(a => a.BaseId == baseId); }

        public SPWorkflowAssociation Add(SPWorkflowAssociation association)
        {
            association.ParentList = _list; association.ParentContentType = _contentType;
            if (!Items.Contains(association)) Items.Add(association);
            SPFarmStore.Changed();
            return association;
        }

        public void Update(SPWorkflowAssociation association) { association.Modified = DateTime.UtcNow; SPFarmStore.Changed(); }
        public void Remove(SPWorkflowAssociation association) { Items.Remove(association); SPFarmStore.Changed(); }
        public void Remove(Guid associationId) { Items.RemoveAll(a => a.Id == associationId); }
    }

    /// <summary>A workflow instance on an item.</summary>
    public class SPWorkflow
    {
        internal SPWorkflow(SPListItem item, SPWorkflowAssociation association, SPUser author)
        {
            ParentItem = item; ParentAssociation = association; AuthorUser = author; InstanceId = Guid.NewGuid(); Created = DateTime.UtcNow;
            InternalState = SPWorkflowState.Running;
            Tasks = new SPWorkflowTaskCollection();
            Modifications = new SPWorkflowModificationCollection();
        }

        public Guid InstanceId { get; private set; }
        public SPListItem ParentItem { get; private set; }
        public SPList ParentList { get { return ParentItem.ParentList; } }
        public int ItemId { get { return ParentItem.ID; } }
        public SPWorkflowAssociation ParentAssociation { get; private set; }
        public Guid AssociationId { get { return ParentAssociation.Id; } }
        public SPUser AuthorUser { get; private set; }
        public int Author { get { return AuthorUser == null ? 0 : AuthorUser.ID; } }
        public DateTime Created { get; private set; }
        public SPWorkflowState InternalState { get; internal set; }
        public bool IsCompleted { get { return (InternalState & (SPWorkflowState.Completed | SPWorkflowState.Cancelled)) != 0; } }
        public Guid HistoryListId { get { return ParentAssociation.HistoryListId; } }
        public SPList HistoryList { get { return ParentList.ParentWeb.Lists.Items.FirstOrDefault(l => l.ID == HistoryListId); } }
        public Guid TaskListId { get { return ParentAssociation.TaskListId; } }
        public SPList TaskList { get { return ParentList.ParentWeb.Lists.Items.FirstOrDefault(l => l.ID == TaskListId); } }
        public SPWorkflowTaskCollection Tasks { get; private set; }
        public SPWorkflowModificationCollection Modifications { get; private set; }
    }

    public class SPWorkflowCollection : SPStubCollection<SPWorkflow>
    {
        internal SPWorkflowCollection(SPListItem item) { }
        internal SPWorkflowCollection(IEnumerable<SPWorkflow> workflows) { Items.AddRange(workflows); }
        public SPWorkflow this[Guid instanceId] { get { return Items.FirstOrDefault(w => w.InstanceId == instanceId); } }
    }

    /// <summary>A task of a workflow: an item of its task list.</summary>
    public class SPWorkflowTask : SPListItem
    {
        internal SPWorkflowTask(SPList list) : base(list, list.RootFolder, SPFileSystemObjectType.File) { }
    }

    public class SPWorkflowTaskCollection : SPStubCollection<SPWorkflowTask> { }

    public class SPWorkflowModification
    {
        public Guid Id { get; internal set; }
        public Guid TypeId { get; internal set; }
        public string ContextData { get; internal set; }
    }

    public class SPWorkflowModificationCollection : SPStubCollection<SPWorkflowModification> { }

    /// <summary>Starts and cancels workflow instances (the stand-in records them; it runs no workflow).</summary>
    public class SPWorkflowManager
    {
        internal static readonly SPWorkflowManager Instance = new SPWorkflowManager();

        /// <summary>
        /// The eventData argument is ignored in this stub. The new instance stays Running until
        /// CancelWorkflow sets it to Cancelled, since nothing else here changes its state or adds
        /// tasks.
        /// </summary>
        public SPWorkflow StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData)
        {
            SPWorkflow w = new SPWorkflow(item, association, item.Web.CurrentUser);
            item.Workflows.Items.Add(w);
            return w;
        }

        public static void CancelWorkflow(SPWorkflow workflow) { workflow.InternalState = SPWorkflowState.Cancelled; }

        public SPWorkflowCollection GetItemWorkflows(SPListItem item) { return new SPWorkflowCollection(item.Workflows.Items); }
        public SPWorkflowCollection GetItemWorkflows(SPListItem item, SPWorkflowFilter filter) { return new SPWorkflowCollection(item.Workflows.Items.Where(w => filter == null || (w.InternalState & filter.InclusiveFilterStates) != 0)); }

        public SPWorkflowTaskCollection GetWorkflowTasks(SPListItem item, SPWorkflow workflow) { SPWorkflowTaskCollection c = new SPWorkflowTaskCollection(); c.Items.AddRange(workflow.Tasks.Items); return c; }
        public SPWorkflowTaskCollection GetWorkflowTasks(SPListItem item, Guid workflowInstanceId) { return GetWorkflowTasks(item, workflowInstanceId, null); }
        /// <summary>
        /// The filter is ignored in this stub, unlike SharePoint, which applies it: every task of
        /// the instance is returned, or an empty collection when the item has no instance with that
        /// id.
        /// </summary>
        public SPWorkflowTaskCollection GetWorkflowTasks(SPListItem item, Guid workflowInstanceId, SPWorkflowFilter filter) { SPWorkflow w = item.Workflows[workflowInstanceId]; return w == null ? new SPWorkflowTaskCollection() : GetWorkflowTasks(item, w); }
        /// <summary>
        /// The filter is ignored in this stub, unlike SharePoint, which applies it: the tasks of
        /// all the item's workflows are returned, whatever their state.
        /// </summary>
        public SPWorkflowTaskCollection GetWorkflowTasks(SPListItem item, SPWorkflowFilter filter) { return GetItemTasks(item); }

        /// <summary>Records a modification on the instance.</summary>
        public void ModifyWorkflow(SPWorkflow workflow, SPWorkflowModification modification, string contextData)
        {
            modification.ContextData = contextData;
            if (!workflow.Modifications.Items.Contains(modification)) workflow.Modifications.Items.Add(modification);
        }

        public SPWorkflowCollection GetItemActiveWorkflows(SPListItem item) { return new SPWorkflowCollection(item.Workflows.Items.Where(w => !w.IsCompleted)); }
        public SPWorkflowTaskCollection GetItemTasks(SPListItem item) { SPWorkflowTaskCollection c = new SPWorkflowTaskCollection(); foreach (SPWorkflow w in item.Workflows.Items) c.Items.AddRange(w.Tasks.Items); return c; }
        /// <summary>
        /// Releases nothing in this stub, and the class does not implement IDisposable, unlike
        /// SharePoint's SPWorkflowManager.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWorkflowFilter
    {
        public SPWorkflowFilter() { InclusiveFilterStates = SPWorkflowState.All; }
        public SPWorkflowFilter(SPWorkflowState inclusiveFilterStates) { InclusiveFilterStates = inclusiveFilterStates; }
        public SPWorkflowFilter(SPWorkflowState inclusiveFilterStates, SPWorkflowState exclusiveFilterStates) { InclusiveFilterStates = inclusiveFilterStates & ~exclusiveFilterStates; }
        public SPWorkflowState InclusiveFilterStates { get; set; }
    }

}
