/*
 * Replicates workflow instances that run on list items. On the source side it reads an instance
 * into a ListItemWorkflowInstanceEntity. On the target side it starts, modifies or cancels the
 * matching instance. FillEntity calls loadWorkFlowSettings and loadModifications according to the
 * fill flags; these fill Users, WorkflowModification, ModifiedUsers, Changes, DueDateModification,
 * CreatedDate and TaskInitiator. StartWorkFlow and ModifyWorkFlow consume those fields on the
 * target, remap every user and group to the target site by rewriting the association or
 * modification XML, and then call SPWorkflowManager. Before each platform write, locks are
 * registered through OperationHost. After a start or a modification, the workflow history rows are
 * rewritten by SQL text built from the history list's column names and handed to the connection
 * artifact.
 */
#region

using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml;
using Brabefen.Connections.SOM;
using Brabefen.Connections.SOM.Interfaces;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using ExtensionMethods = Brabefen.EntityOperations.SOM.ExtensionMethods;
using ReplicatorException = Brabefen.Replicator.ReplicatorException;
using ResourceText = Brabefen.EntityOperations.SOM.Utilities.ResourceText;
#endregion

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Handles the replication logic for workflow instances running on list items.
    /// </summary>
    public class ListItemWorkflowInstanceOperations : ListItemOperations
    {
        #region enums

        /// <summary>
        /// Bit flags for FillEntity, passed as EntityCustomFillLevelFlag. The values are distinct
        /// powers of two, so they combine: New | Modifications is 6 and asks FillEntity for both
        /// the settings load and the modification load in one call.
        /// </summary>
        [Flags]
        public enum WorkflowInstanceEntityFillLevel
        {
            None = 0,
            Full = 1,
            /// <summary>
            /// When set, FillEntity calls loadWorkFlowSettings, which fills the initiator, template
            /// details, assignees and concatenated modification XML.
            /// </summary>
            New = 2,
            /// <summary>
            /// When set, FillEntity calls loadModifications, which fills ModifiedUsers, Changes,
            /// DueDateModification and the history-derived CreatedDate and TaskInitiator.
            /// </summary>
            Modifications = 4
        }

        #endregion

        /// <summary>
        /// Compared with the association's BaseTemplate.Name in loadWorkFlowSettings. Instances
        /// whose template has this name or the three-state name below skip task polling, assignee
        /// collection and modification capture; they get only the association name and created
        /// time.
        /// </summary>
        internal const string DISPOSITION_APPROVAL_BASE_TEMPLATE_NAME = "Disposition Approval";
        internal const string THREE_STATE_BASE_TEMPLATE_NAME = "Three-state";

        /// <summary>
        /// Never reports a conflict, for any event id or entity combination, so every workflow
        /// instance event proceeds without conflict handling from this class.
        /// </summary>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            return false;
        }

        /// <summary>
        /// Finds the target-side counterpart of OldEntity. First the parent item is resolved
        /// through ListItemOperations, using OldEntity's own parent as the source. Then the item's
        /// active workflows are searched for one whose association has the same name and is not
        /// completed. Returns null when the parent item is not found. Returns an entity whose
        /// PlatformEntity stays null when the item exists but no such workflow runs.
        /// </summary>
        public override IEntity FindEntity(IEntity ParentEntity,
                                       IEntity OldEntity,
                                       IEntity NewEntity)
        {
            ListItemWorkflowInstanceEntity workflowInstance = null;

            // OldEntity must be a ListItemWorkflowInstanceEntity; any other type throws
            // InvalidCastException here, before any lookup.
            ListItemWorkflowInstanceEntity oldWorkflow = (ListItemWorkflowInstanceEntity) OldEntity;

            // A separate ListItemOperations is given this instance's OperationHost, so the parent
            // item lookup uses the same host and connection as the rest of the replication.
            ListItemOperations itemOps = new ListItemOperations();
            itemOps.OperationHost = OperationHost;
            ReplicatorListItemEntity parentItem =
                (ReplicatorListItemEntity) itemOps.FindEntity(ParentEntity, OldEntity.ParentEntity, null);
            if (parentItem != null)
            {
                workflowInstance = new ListItemWorkflowInstanceEntity();
                workflowInstance.ParentEntity = parentItem;

                // Only active workflows are listed. When several match, the first one in the
                // collection's order is taken and the loop stops.
                foreach (SPWorkflow wf in parentItem.GetSPListItem().ParentList.ParentWeb.Site.WorkflowManager.GetItemActiveWorkflows(parentItem.GetSPListItem()))
                {
                    // Association names are compared with ordinal, case-sensitive equality, so the
                    // target association must carry exactly the source's name. A completed
                    // instance never matches, even with the right name.
                    if (wf.ParentAssociation.Name == oldWorkflow.WorkflowAssociationName &&
                        !wf.IsCompleted)
                    {
                        workflowInstance.PlatformEntity = wf;
                        break;
                    }
                }
            }

            return workflowInstance;
        }
        /// <summary>
        /// Fills a workflow instance entity for replication. Reading EntityId can throw for an
        /// entity that has no platform instance behind it; the empty catch leaves Guid.Empty, and
        /// in that case nothing at all is filled. The parent of the entity must be a
        /// ReplicatorListItemEntity.
        /// </summary>
        public override void FillEntity(IEntity Entity,
                                       EntityFillLevel FillLevel,
                                       Enum EntityCustomFillLevelFlag,
                                       string AdditionalData)
        {
            var workflowInstance = (ListItemWorkflowInstanceEntity)Entity;
            var workflowInstanceId = Guid.Empty;

            try
            {
                workflowInstanceId = workflowInstance.EntityId;
            }
            catch { }

            if (workflowInstanceId != Guid.Empty)
            {
                var item = (ReplicatorListItemEntity)workflowInstance.ParentEntity;

                // The outer test looks at FillLevel alone. The two inner tests also check the
                // custom flag, so New and Modifications can be requested independently or
                // together.
                if (TestFillContents(FillLevel))
                {
                    if (TestFillContents(FillLevel,
                                         EntityCustomFillLevelFlag,
                                         WorkflowInstanceEntityFillLevel.New))
                        loadWorkFlowSettings(workflowInstance,
                                             item.ParentList.ParentWeb,
                                             item.GetSPListItem(),
                                             workflowInstance.EntityId);

                    // loadModifications raises a Minor ReplicatorException when the instance no
                    // longer exists or has no association. That case is downgraded to a warning
                    // status, so the fill finishes without modification data. Any other level is
                    // rethrown unchanged.
                    if (TestFillContents(FillLevel,
                                         EntityCustomFillLevelFlag,
                                         WorkflowInstanceEntityFillLevel.Modifications))
                    {
                        try
                        {
                            loadModifications(workflowInstance,
                                              item,
                                              item.ParentList.ParentWeb,
                                              workflowInstance.EntityId);
                        }
                        catch (ReplicatorException repException)
                        {
                            if (repException.ExceptionLevel == ReplicatorException.Level.Minor)
                            {
                                OperationHost.MarkStatus(Connections.Status.Warning,
                                                     repException.Message);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is created through this entry point; it always returns null. Workflow instances
        /// are started by StartWorkFlow.
        /// </summary>
        public override IEntity CreateEntity(IEntity OldEntity,
                                         IEntity NewEntity,
                                         IEntity ParentEntity)
        {
            return null;
        }

        /// <summary>
        /// Returns the target unchanged without touching the platform. Changes to an existing
        /// instance go through ModifyWorkFlow.
        /// </summary>
        public override IEntity UpdateEntity(IEntity OldEntity,
                                         IEntity NewEntity,
                                         IEntity TargetEntity,
                                         bool IsNew)
        {
            return TargetEntity;
        }

        /// <summary>
        /// Registers event locks for a workflow operation. ParentEntity must be a
        /// ReplicatorListEntity, and TargetEntity's parent a ReplicatorListItemEntity. With a null
        /// target nothing is locked. Event 4100 with a resolved platform workflow locks the item
        /// and every task item in the workflow's task list. Any other event id locks a fixed
        /// sequence of ids on the item, then the look-and-feel events of the list's parent.
        /// </summary>
        public override void LockEntity(int EventId,
                                    IEntity ParentEntity,
                                    IEntity OldEntity,
                                    IEntity NewEntity,
                                    IEntity TargetEntity,
                                    bool IgnoreEvent,
                                    bool ForceAdded)
        {
            var list = (ReplicatorListEntity) ParentEntity;
            var web = list.ParentWeb;

            if (TargetEntity != null)
            {
                var item = (ReplicatorListItemEntity)TargetEntity.ParentEntity;

                // Only event id 4100 takes this path. If PlatformEntity is null, nothing is locked
                // at all in this branch, not even the item.
                if (EventId == 4100)
                {
                    var workflowInstance = (SPWorkflow)((ListItemWorkflowInstanceEntity) TargetEntity).PlatformEntity;

                    if (workflowInstance != null)
                    {
                        lockEntity(4100,
                                   item,
                                   true,
                                   false);

                        // A list entity is built around the workflow's own task list, so each
                        // SPWorkflowTask can be wrapped as a list item and locked under ids 1 and
                        // 2 like an ordinary item in that list.
                        var taskList = new ReplicatorListEntity();
                        taskList.SetSPList(web, workflowInstance.TaskList);

                        foreach (SPWorkflowTask task in workflowInstance.Tasks)
                        {
                            var taskItem = new ReplicatorListItemEntity();
                            taskItem.SetSPListItem(taskList, task);

                            lockEntity(1,
                                       taskItem,
                                       true,
                                       false);
                            lockEntity(2,
                                       taskItem,
                                       true,
                                       false);
                        }
                    }
                }
                else
                {
                    // The order is 4102, 4101, 4100, 1. The first call passes false as its third
                    // argument and the others pass true. ForceAdded is forwarded to all four.
                    lockEntity(4102, item, false, ForceAdded);
                    lockEntity(4101, item, true, ForceAdded);
                    lockEntity(4100, item, true, ForceAdded);
                    lockEntity(1, item, true, ForceAdded);

                    // Failures while locking look-and-feel events are swallowed, so the item locks
                    // already registered above remain in place.
                    try
                    {
                        new ListOperations { OperationHost = OperationHost }.LockLookAndFeelEvents(list.ParentEntity,
                                                                                                   list);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds "ListTitle/ItemName". For a list titled Tasks and an item named Review, the
        /// result is "Tasks/Review". Without a parent item the second part is empty, giving
        /// "Tasks/".
        /// </summary>
        public override string GenerateEntityDescription(IEntity Entity)
        {
            var workflowInstance = (ListItemWorkflowInstanceEntity) Entity;

            var itemName = string.Empty;
            if (workflowInstance.ParentEntity != null)
                itemName = ((ReplicatorListItemEntity)workflowInstance.ParentEntity).EntityName;

            return string.Format("{0}/{1}", workflowInstance.ListTitle, itemName);
        }

        /// <summary>
        /// Queues a workflow event for the target. It unlocks the host, registers a lock keyed by
        /// the parent list's EntityId and the item's numeric Id as text, and then adds the event to
        /// the WorkFlowEvents group with the queue set and classification passed in. TargetEntity's
        /// parent must be a list item with a ParentList; OldEntity is cast but only passed through.
        /// </summary>
        public override void CascadeEntity(int EventId,
                                       IEntity OldEntity,
                                       IEntity NewEntity,
                                       IEntity TargetEntity,
                                       bool ForceAdd,
                                       string QueueSetName,
                                       Guid ClassificationId)
        {
            var target = (ListItemWorkflowInstanceEntity)TargetEntity;
            var old = (ListItemWorkflowInstanceEntity) OldEntity;

            var item = (ReplicatorListItemEntity) target.ParentEntity;
            var list = item.ParentList;

            // Unlock runs before the new lock, so the lock for this item is the one in force when
            // AddEvent queues the event.
            OperationHost.Unlock();
            OperationHost.LockEntity(EventId,
                                 list.EntityId,
                                 item.Id.ToString(),
                                 false,
                                 ForceAdd);
            
            OperationHost.AddEvent(OldEntity,
                               TargetEntity,
                               EventGroupIds.WorkFlowEvents,
                               EventId,
                               string.Empty,
                               ForceAdd,
                               QueueSetName,
                               ClassificationId);
        }

        /// <summary>
        /// Starts a workflow on a target item. It does nothing when the association name is empty
        /// or an incomplete instance of that association already runs on the item. The association
        /// is looked up by name on the list, then on the item's content type, then by BaseId for
        /// declarative workflows. When association data and a named base template exist, that XML
        /// is rewritten with remapped users and modification values, the workflow is started, and
        /// history is rewritten. Otherwise the unchanged association data is used to start the
        /// workflow under the initiator's token.
        /// </summary>
        public void StartWorkFlow(IEntity Entity,
                             IEntity ParentEntity,
                             object WorkflowOwner)
        {
            var workflowEntity = (ListItemWorkflowInstanceEntity) Entity;
            var parentWeb = (ReplicatorWebEntity) ParentEntity;
            var parentSite = parentWeb.ParentSite;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow", "Begin");

            // check if associationname has been set
            if (string.IsNullOrEmpty(workflowEntity.WorkflowAssociationName))
                return;

            SPListItem item = null;
            // The owner may be an SPListItem or a ReplicatorListItemEntity. For any other type,
            // the as-cast yields null and GetSPListItem throws NullReferenceException.
            if (WorkflowOwner is SPListItem)
            {
                item = (SPListItem) WorkflowOwner;
            }
            else
            {
                item = (WorkflowOwner as ReplicatorListItemEntity).GetSPListItem();
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                               "GetItemActiveWorkflows");

            SPWorkflowCollection workflows = null;
            try
            {
                // A NullReferenceException while reaching the site's WorkflowManager is turned
                // into a ReplicatorException carrying the resource text for that case.
                workflows = parentSite.GetSPSite().WorkflowManager.GetItemActiveWorkflows(item);
            }
            catch (NullReferenceException)
            {
                throw new ReplicatorException(ResourceText.GetString("WORKFLOW_UNABLE_TO_GET_WORKFLOW_MANAGER"));
            }

            var startWorkflow = true;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                               "Check for workflow already running");

            // Same test as in FindEntity. A running, incomplete instance of the same association
            // blocks the start, so replaying the start event for an item does not create a second
            // instance.
            if (workflows != null)
            {
                foreach (SPWorkflow wf in workflows)
                {
                    if (wf.ParentAssociation.Name == workflowEntity.WorkflowAssociationName &&
                        !wf.IsCompleted)
                    {
                        startWorkflow = false;
                        break;
                    }
                }
            }

            if (startWorkflow)
            {
                // The initiator is resolved against the target web before anything else. The
                // resolved user is later used for the history rewrite, or for the elevated token
                // when there is no association data.
                workflowEntity.WorkflowInitiator = workflowEntity.WorkflowInitiator.FindUser(OperationHost, parentWeb, false, false, false, true);

                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                   "Start workflow = true");

                // Holds the concatenated modification XML captured by loadWorkFlowSettings. It is
                // read twice below: once to rebuild approver assignments and once to copy field
                // overrides into the association XML.
                var changedWorkflowModification = workflowEntity.WorkflowModification;

                SPWorkflowAssociation workflowAssociation;

                // Get the actual workflow association...
                try
                {
                    // Lookup order is list association by name, then content type association by
                    // name, then, for declarative workflows with a BaseId, list association by
                    // base id. A NullReferenceException in the first lookup is reported as a
                    // missing association.
                    workflowAssociation = item.ParentList.WorkflowAssociations.GetAssociationByName(
                        workflowEntity.WorkflowAssociationName, CultureInfo.CurrentCulture);
                }
                catch (NullReferenceException)
                {
                    throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"));
                }

                if (workflowAssociation == null)
                {
                    var contentType = item.ContentType;
                    workflowAssociation = contentType.WorkflowAssociations.GetAssociationByName(
                        workflowEntity.WorkflowAssociationName, CultureInfo.CurrentCulture);
                }

                // Only declarative workflows with a non-empty BaseId get the lookup by base id.
                // For all others a name mismatch on both list and content type ends in the
                // exception below.
                if (workflowAssociation == null && workflowEntity.IsDeclarative &&
                    (workflowEntity.BaseId != Guid.Empty))
                {
                    workflowAssociation = item.ParentList.WorkflowAssociations.GetAssociationByBaseID(workflowEntity.BaseId);
                }

                if (workflowAssociation == null)
                    throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"));

                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                   "Found workflow association");

                //we should have a none null workflowAssociation object
                var associationData = workflowAssociation.AssociationData;

                // users collects the resolved SPUser and SPGroup objects; after the start their
                // update events are locked. userEmails records the email read for each remapped
                // entry.
                var userEmails = new ArrayList();
                var users = new ArrayList();

                // This branch needs association data and a base template with a name. An
                // empty-string association data still enters it: the XmlDocument stays empty, and
                // the start further down then passes an empty string.
                if (associationData != null &&
                    workflowAssociation.BaseTemplate != null &&
                    workflowAssociation.BaseTemplate.Name != null)
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                       "Association data exists.");

                    var doc = new XmlDocument();

                    if (associationData != string.Empty)
                    {
                        doc.LoadXml(associationData);
                        XmlElement root = doc.DocumentElement;

                        // The association XML comes in two shapes. This one has a my:Reviewers
                        // element; the other has d:Approvers or d:Reviewers with d:Assignment
                        // children.
                        var reviewersElements = root.GetElementsByTagName("my:Reviewers");
                        if (reviewersElements.Count > 0)
                        {
                            // Reviewers are replaced only when the entity carries a Users list.
                            // When Users is null, the reviewers from the source association are
                            // kept as they are.
                            if (workflowEntity.Users != null)
                            {
                                // only change the users from XML if the user property was set in the entity
                                var newReviewers = string.Empty;
                                for (var i = 0; i < workflowEntity.Users.Count; i++)
                                {
                                    SPGroup spGroup = null;
                                    SPUser spUser = null;

                                    var displayName = string.Empty;
                                    var accountID = string.Empty;

                                    var userEmail = string.Empty;
                                    // Groups and users are each resolved on the target site. Any
                                    // failure during the lookup is swallowed and leaves
                                    // displayName empty, so that entry adds nothing to the
                                    // reviewers.
                                    if (workflowEntity.Users[i] is ReplicatorGroupEntity)
                                    {
                                        // is a group
                                        try
                                        {
                                            var groupEntity = (ReplicatorGroupEntity) workflowEntity.Users[i];

                                            // find the real group so we can get all of the groups info.
                                            groupEntity = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(parentSite, groupEntity, null);

                                            spGroup = groupEntity.GetSPGroup();
                                            displayName = spGroup.Name;
                                            accountID = spGroup.Name;
                                            userEmail = spGroup.DistributionGroupEmail;
                                            if (displayName != null &&
                                                displayName.Length > 0)
                                                users.Add(spGroup);
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            var userEntity = (ReplicatorUserEntity) workflowEntity.Users[i];

                                            // find the real user so we can get all of the users info
                                            userEntity = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(parentSite, userEntity, null);

                                            spUser = userEntity.GetSPUser();
                                            displayName = spUser.Name;
                                            accountID = spUser.LoginName;
                                            userEmail = spUser.Email;
                                            if (displayName != null &&
                                                displayName.Length > 0)
                                                users.Add(spUser);
                                        }
                                        catch { }
                                    }

                                    // Each resolved entry becomes a my:Person element with an
                                    // escaped display name and account id. A display name such as
                                    // "A & B" is written as "A &amp; B", so the concatenated
                                    // string stays well-formed.
                                    if (displayName != null &&
                                        displayName.Length > 0)
                                    {
                                        newReviewers += "<my:Person><my:DisplayName>" + SecurityElement.Escape(displayName) + "</my:DisplayName><my:AccountId>" +
                                                        SecurityElement.Escape(accountID) +
                                                        "</my:AccountId><my:AccountType>User</my:AccountType></my:Person>";
                                        userEmails.Add(userEmail);
                                        // For a non-empty value containing '@', update events for
                                        // that account are locked on the site, and the part after
                                        // the first '@' is prefixed with "noreplay@". Only for
                                        // users is the new address then saved with Update; groups
                                        // keep their distribution address.
                                        if (userEmail.Length > 0 && userEmail.Contains("@"))
                                        {
                                            OperationHost.LockEntity((int)EventIds.WebEvents.WebUserUpdate,
                                                                     parentSite.EntityId,
                                                                     accountID,
                                                                     true,
                                                                     false);
                                            OperationHost.LockEntity((int)EventIds.WebEvents.GroupUpdate,
                                                                     parentSite.EntityId,
                                                                     accountID,
                                                                     true,
                                                                     false);
                                            userEmail = userEmail.Split('@')[1];
                                            userEmail = "noreplay@" + userEmail;
                                            if (spUser != null)
                                            {
                                                spUser.Email = userEmail;
                                                spUser.Update();
                                            }
                                        }
                                    }
                                }

                                // The reviewers are replaced only when at least one person
                                // resolved. If no entry resolved, the source association's
                                // reviewers stay in the XML.
                                if (newReviewers.Length > 0)
                                {
                                    reviewersElements[0].InnerXml = newReviewers;
                                }
                                else if (newReviewers.Length == 0 && workflowEntity.Users == null)
                                {
                                    reviewersElements[0].InnerXml = "";
                                }
                            }
                        }
                        else
                        {
                            // Second XML shape: the approvers container is d:Approvers, with
                            // d:Reviewers as the fallback element name.
                            reviewersElements = root.GetElementsByTagName("d:Approvers");
                            if (reviewersElements.Count == 0)
                            {
                                reviewersElements = root.GetElementsByTagName("d:Reviewers");
                            }
                            // Assignments are rebuilt only when there is a container to write into
                            // and at least one user. An empty Users list takes the branch further
                            // down instead.
                            if (reviewersElements.Count > 0 && workflowEntity.Users != null &&
                                workflowEntity.Users.Count > 0)
                            {
                                // The modification fragment is wrapped in a my:myFields root that
                                // declares the my and xsi prefixes, so the fragment's prefixed
                                // elements can be parsed as children of the root.
                                var usersDocument = new XmlDocument();
                                usersDocument.LoadXml(
                                    "<my:myFields xml:lang=\"en-us\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\"></my:myFields>");
                                usersDocument.DocumentElement.InnerXml = changedWorkflowModification;

                                var newReviewers = "";

                                var newAssignmentsElement =
                                    usersDocument.DocumentElement["my:NewAssignments"];
                                if (newAssignmentsElement != null)
                                {
                                    var assignmentsElements =
                                        newAssignmentsElement.GetElementsByTagName("my:Assignment");
                                    if (assignmentsElements != null)
                                    {
                                        // nexUserIndex walks through workflowEntity.Users across
                                        // all assignments. Users are consumed in the order the
                                        // persons appear, so Users must be ordered the same way as
                                        // the persons in the modification XML.
                                        var nexUserIndex = 0;
                                        for (var index = 0; index < assignmentsElements.Count; index++)
                                        {
                                            var assigneUser = "";

                                            var assignmentElement = (XmlElement) assignmentsElements[index];
                                            var usersInAssignment =
                                                assignmentElement.GetElementsByTagName("pc:Person");
                                            var assignmentType =
                                                assignmentElement.GetElementsByTagName("my:AssignmentType");

                                            // The first assignment takes one extra user before its
                                            // listed persons. Example: with 2 pc:Person in the
                                            // first assignment, users 0, 1 and 2 are consumed,
                                            // leaving nexUserIndex at 3 for the next assignment.
                                            if (index == 0)
                                            {
                                                assigneUser = getRemappedUserData(
                                                    workflowEntity.Users[nexUserIndex],
                                                    parentSite,
                                                    users,
                                                    userEmails);

                                                nexUserIndex++;
                                            }

                                            for (var uI = 0;
                                                 uI < usersInAssignment.Count;
                                                 uI++)
                                            {
                                                assigneUser = assigneUser + getRemappedUserData(
                                                    workflowEntity.Users[nexUserIndex],
                                                    parentSite,
                                                    users,
                                                    userEmails);
                                                nexUserIndex++;
                                            }
                                            
                                            // For a Parallel first assignment, more users are
                                            // appended until nexUserIndex reaches the child count
                                            // of the first d:Assignee in the association. Example:
                                            // 5 children with nexUserIndex at 3 appends users 3
                                            // and 4.
                                            if (assignmentType[0].InnerText.Equals("Parallel", StringComparison.InvariantCultureIgnoreCase) && index == 0)
                                            {
                                                var totalTasks = root.GetElementsByTagName("d:Assignee")[0].ChildNodes.Count;
                                                for (var i = nexUserIndex; i < totalTasks; i++)
                                                {                                                   
                                                    assigneUser = assigneUser + getRemappedUserData(
                                                        workflowEntity.Users[nexUserIndex],
                                                        parentSite,
                                                        users,
                                                        userEmails);
                                                    nexUserIndex++;
                                                }
                                            }
                                            
                                            // Each rebuilt assignment holds the concatenated
                                            // pc:Person fragments, a nil d:Stage and the
                                            // AssignmentType text copied from the matching
                                            // modification assignment.
                                            newReviewers += "<d:Assignment><d:Assignee>" + assigneUser + "</d:Assignee>";
                                            newReviewers +=
                                                "<d:Stage xsi:nil=\"true\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />" +
                                                "\r\n\t\t\t" +
                                                "                                            <d:AssignmentType>" +
                                                assignmentType[0].InnerText + "</d:AssignmentType>";
                                            newReviewers += "</d:Assignment>";
                                        }
                                    }
                                }

                                // The whole content of the approvers container is replaced, so
                                // assignments in the source XML that have no counterpart in the
                                // modification are dropped.
                                reviewersElements[0].InnerXml = newReviewers;
                            }
                           
                            else if(workflowEntity.Users != null &&
                                workflowEntity.Users.Count == 0) {
                                // An explicitly empty Users list writes a single serial assignment
                                // with an empty assignee. Errors, such as no approvers element at
                                // index 0, are swallowed and the XML is left as it was.
                                try {
                                    var newReviewers = "<d:Assignment><d:Assignee></d:Assignee>";
                                    newReviewers +=
                                                "<d:Stage xsi:nil=\"true\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />" +
                                                "\r\n\t\t\t" +
                                                "                                            <d:AssignmentType>Serial</d:AssignmentType>";
                                    newReviewers += "</d:Assignment>";
                                    reviewersElements[0].InnerXml = newReviewers;
                                } catch { }
                            }
                        }

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                           "Users remapped to local users");
                        // Copies overrides from the captured modification values into the
                        // association XML. Each top-level child of the wrapped modification is
                        // matched to an association element by name.
                        var modificationContextXML = changedWorkflowModification;

                        if (modificationContextXML.Length > 0)
                        {
                            var tempWorkflowModificationDoc = new XmlDocument();
                            var xmlToUseTempWorkflowModification =
                                "<my:myFields xml:lang=\"en-us\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\"></my:myFields>";
                            tempWorkflowModificationDoc.LoadXml(xmlToUseTempWorkflowModification);
                            XmlElement tempWorkflowModificationRoot = tempWorkflowModificationDoc.DocumentElement;

                            tempWorkflowModificationRoot.InnerXml = modificationContextXML;
                            var tempWorkflowModification = tempWorkflowModificationRoot.ChildNodes;

                            for (var i = 0; i < tempWorkflowModification.Count; i++)
                            {
                                // my:Duration is copied to the first my:TimePerTaskVal. An empty
                                // duration leaves the association value unchanged.
                                if (tempWorkflowModification[i].Name == "my:Duration" &&
                                    tempWorkflowModification[i].InnerText.Length > 0)
                                {
                                    root.GetElementsByTagName("my:TimePerTaskVal")[0].InnerText =
                                        tempWorkflowModification[i].InnerText;
                                }
                                else if (tempWorkflowModification[i].Name == "my:DurationUnits" &&
                                         tempWorkflowModification[i].InnerText.Length > 0)
                                {
                                    // Only a DurationUnits value that does not parse as a short is
                                    // copied into d:DurationUnits. A numeric value such as "2" is
                                    // ignored.
                                    short durationUnit;
                                    if (!short.TryParse(tempWorkflowModification[i].InnerText, out durationUnit))
                                    {
                                        var durationUnits =
                                            root.GetElementsByTagName("d:DurationUnits");
                                        if (durationUnits.Count > 0)
                                        {
                                            durationUnits[0].InnerText =
                                                tempWorkflowModification[i].InnerText;
                                        }
                                    }
                                }
                                else if (tempWorkflowModification[i].Name == "my:DurType" &&
                                         tempWorkflowModification[i].InnerText.Length > 0)
                                {
                                    // my:DurType is copied to the first my:TimePerTaskType of the
                                    // association.
                                    root.GetElementsByTagName("my:TimePerTaskType")[0].InnerText =
                                        tempWorkflowModification[i].InnerText;
                                }
                                else if (tempWorkflowModification[i].Name == "my:NewAssignments" &&
                                         tempWorkflowModification[i].InnerText.Length > 0)
                                {
                                    // From my:NewAssignments, the first my:AssignmentType found
                                    // among the first assignment's children is copied to the first
                                    // d:AssignmentType in the association.
                                    var newAssignmentsType =
                                        root.GetElementsByTagName("d:AssignmentType");
                                    var newAssignment = tempWorkflowModification[i].FirstChild;

                                    if (newAssignmentsType.Count > 0)
                                    {
                                        for (var ni = 0; ni < newAssignment.ChildNodes.Count; ni++)
                                        {
                                            if (newAssignment.ChildNodes[ni].Name == "my:AssignmentType")
                                            {
                                                newAssignmentsType[0].InnerText =
                                                    newAssignment.ChildNodes[ni].InnerText;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other field is matched by its local name as a suffix of
                                    // an element name, searched in document order. The first hit
                                    // wins, so "my:Comments" would update the first element whose
                                    // name ends in "Comments".
                                    var allNodes = root.GetElementsByTagName("*");

                                    var fieldName =
                                        tempWorkflowModification[i].Name.Substring(
                                            tempWorkflowModification[i].Name.IndexOf(":") + 1);
                                    XmlNode workflowModNode = null;
                                    foreach (XmlElement el in allNodes)
                                    {
                                        if (el.Name.EndsWith(fieldName))
                                        {
                                            workflowModNode = el;
                                            break;
                                        }
                                    }


                                    if (workflowModNode != null)
                                    {
                                        // DueDate is parsed with the current culture and written
                                        // as yyyy-MM-dd. Blank values for any field leave the
                                        // association element untouched.
                                        if (fieldName == "DueDate" &&
                                            tempWorkflowModification[i].InnerText.Trim().Length > 0)
                                        {
                                            workflowModNode.InnerText =
                                                Convert.ToDateTime(tempWorkflowModification[i].InnerText)
                                                       .ToString("yyyy-MM-dd");
                                        }
                                        else if (tempWorkflowModification[i].InnerText.Trim().Length > 0)
                                        {
                                            workflowModNode.InnerText = tempWorkflowModification[i].InnerText;
                                        }
                                    }
                                }
                            }
                        }

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                           "Modification data updated.");
                    }
                    // lock the needed main list events
                    try
                    {
                        // Views of the item's list, the history list and the task list are locked
                        // in three separate tries, so a missing list skips only its own lock.
                        ViewOperations.LockViews(OperationHost,
                                                 parentWeb,
                                                 item.ParentList.Title,
                                                 true,
                                                 true,
                                                 false);
                    }
                    catch { }
                    //lock workflow history
                    try
                    {
                        ViewOperations.LockViews(OperationHost,
                                                 parentWeb,
                                                 workflowAssociation.HistoryListTitle,
                                                 true,
                                                 true,
                                                 false);
                    }
                    catch { }
                    try
                    {
                        //lock workflow task list
                        ViewOperations.LockViews(OperationHost,
                                                 parentWeb,
                                                 workflowAssociation.TaskListTitle,
                                                 true,
                                                 true,
                                                 false);
                    }
                    catch { }

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                       "Views locked. Starting working.");

                    // start the workflow
                    SPWorkflow workFlow = null;
                    try
                    {
                        // An empty document means the association data was an empty string, and
                        // the workflow starts with empty data. Otherwise the rewritten XML is
                        // passed through GetAssociationDataWithRemapedUser once more, to remap any
                        // remaining my:Person or pc:Person account ids.
                        if (doc.InnerXml != string.Empty)
                        {
                            workFlow = parentSite.GetSPSite().WorkflowManager.StartWorkflow(item,
                                                                                            workflowAssociation,
                                                                                            GetAssociationDataWithRemapedUser(doc.InnerXml,
                                                                                                                              parentWeb));
                        }
                        else
                        {
                            workFlow = parentSite.GetSPSite().WorkflowManager.StartWorkflow(item,
                                                                                            workflowAssociation,
                                                                                            string.Empty);
                        }
                    }
                    catch (SPException)
                    {
                        throw new ReplicatorException(ResourceText.GetString("LIST_DNE"));
                    }
                    catch (FileNotFoundException)
                    {
                        throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"));
                    }
                    catch (NullReferenceException)
                    {
                        throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"));
                    }

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                       "Workflow started. Updating workflow history.");

                    // The started instance must expose its history list. Without one a
                    // ReplicatorException naming the web's server-relative URL is thrown, and the
                    // history rewrite never runs.
                    var historyList = workFlow.HistoryList;
                    if (historyList == null)
                        throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_LIST",
                                                                             "workflow history list",
                                                                             parentWeb.ServerRelativeUrl),
                                                      true);

                    var schemaXml = historyList.SchemaXml;

                    // Update events for every user and group resolved while rebuilding the
                    // reviewers are locked after the start: groups by name, users by login name.
                    foreach (var user in users)
                    {
                        if (user is SPGroup)
                        {
                            var group = (SPGroup)user;
                            OperationHost.LockEntity((int)EventIds.WebEvents.GroupUpdate,
                                                     parentSite.EntityId,
                                                     group.Name,
                                                     true,
                                                     false);
                        }
                        else
                        {
                            var spUser = (SPUser)user;
                            OperationHost.LockEntity((int)EventIds.WebEvents.WebUserUpdate,
                                                     parentSite.EntityId,
                                                     spUser.LoginName,
                                                     true,
                                                     false);
                        }
                    }

                    // The item is wrapped as replicator list and item entities, so the connection
                    // artifact can record the new InstanceId in its content database event cache.
                    var list = new ReplicatorListEntity();
                    list.SetSPList(parentWeb,
                                   item.ParentList);

                    var listItem = new ReplicatorListItemEntity();
                    listItem.SetSPListItem(list,
                                           item);

                    var connection = (ISOMConnectionArtifact) OperationHost.Connection.FetchConnectionArtifactForEntity(parentSite);
                    if (connection != null)
                        connection.UpdateContentDatabaseEventCache(parentSite,
                                                               listItem,
                                                               workFlow.InstanceId);

                    // The history rewrite sets the user column of this instance's history rows to
                    // the initiator's ID. It replaces the started instance's author name with the
                    // initiator's name in the description and outcome text, and stamps the rows
                    // with the source WorkflowCreated time.
                    var adminUser = workflowEntity.WorkflowInitiator.GetSPUser();
                    updateWorkflowHistory(workflowEntity,
                                          parentSite,
                                          schemaXml,
                                          workFlow.HistoryListId.ToString(),
                                          workFlow.ItemId.ToString(),
                                          workFlow.InstanceId.ToString(),
                                          adminUser.ID.ToString(),
                                          workFlow.AuthorUser.Name,
                                          adminUser.Name);

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                       "Workflow history updated.");
                }
                else
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                       "No association data.");

                    // start the workflow
                    try
                    {
                        // lock the needed main list events
                        try
                        {
                            ViewOperations.LockViews(OperationHost,
                                                     parentWeb,
                                                     item.ParentList.Title,
                                                     true,
                                                     true,
                                                     false);
                        }
                        catch { }
                        //lock workflow history
                        try
                        {
                            ViewOperations.LockViews(OperationHost,
                                                     parentWeb,
                                                     workflowAssociation.HistoryListTitle,
                                                     true,
                                                     true,
                                                     false);
                        }
                        catch { }
                        // lock workflow task list
                        try
                        {
                            ViewOperations.LockViews(OperationHost,
                                                     parentWeb,
                                                     workflowAssociation.TaskListTitle,
                                                     true,
                                                     true,
                                                     false);
                        }
                        catch { }

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                           "Views locked. Starting workflow.");
                        // Association data is absent: the workflow starts as the initiator's user
                        // token under elevated privileges. Failures here other than replicator
                        // exceptions, including from locking, are swallowed.
                        SPSecurity.RunWithElevatedPrivileges(() =>
                        {
                            // The site is reopened with the initiator's user token inside the
                            // elevated block. The item and association passed to StartWorkflow are
                            // the ones resolved outside this block.
                            using (var elevatedSite = new SPSite(parentSite.EntityId,
                                                            workflowEntity.WorkflowInitiator.GetSPUser().UserToken))
                            {
                                using (var elevatedWeb = elevatedSite.OpenWeb(parentWeb.EntityId))
                                {
                                    var wfm = elevatedSite.WorkflowManager;
                                    try
                                    {
                                        // The association's own AssociationData is passed
                                        // unchanged; no user remapping happens on this path.
                                        wfm.StartWorkflow(item, workflowAssociation, workflowAssociation.AssociationData);
                                    }
                                    catch (SPException)
                                    {
                                        throw new ReplicatorException(ResourceText.GetString("LIST_DNE"));
                                    }
                                    catch (FileNotFoundException)
                                    {
                                        throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"));
                                    }
                                    catch (NullReferenceException)
                                    {
                                        throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"));
                                    }
                                }
                            }
                        });
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow",
                                                           "Workflow started.");
                    }
                    catch (ReplicatorException)
                    {
                        throw;
                    }
                    catch { }
                }
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow", "End");
        }

        /// <summary>
        /// Applies source-side modifications to the running target instance. OldEntity carries the
        /// values filled by loadModifications (Changes, ModifiedUsers, SerialTask,
        /// DueDateModification, TaskInitiator, CreatedDate). TargetEntity's PlatformEntity is the
        /// live workflow found by FindEntity. ParentEntity must be a list item whose parent list's
        /// parent is the web. First an assignee or reviewer modification is applied, then a
        /// due-date modification; both are followed by a history rewrite.
        /// </summary>
        public void ModifyWorkFlow(IEntity OldEntity,
                               IEntity TargetEntity,
                               IEntity ParentEntity)
        {
            var OldWorkflowInstance = (ListItemWorkflowInstanceEntity) OldEntity;
            var targetWorkflowInstance = (ListItemWorkflowInstanceEntity) TargetEntity;

            // The web is reached by walking parents: list item to list to web.
            var web = (ReplicatorWebEntity) ((ReplicatorListEntity)((ReplicatorListItemEntity) ParentEntity).ParentEntity).ParentEntity;
            var site = web.ParentSite;
            var platformWorkFlow = (SPWorkflow) targetWorkflowInstance.PlatformEntity;

            
            var hasModUserOrDueDateTask = false;
            // Without a platform workflow on the target, neither modification is applied.
            if (platformWorkFlow != null)
            {
                if (!string.IsNullOrEmpty(OldWorkflowInstance.Changes))
                {
                    var taskComXmlDoc = new XmlDocument();
                    taskComXmlDoc.LoadXml(OldWorkflowInstance.Changes);
                    XmlElement taskComRoot = taskComXmlDoc.DocumentElement;


                    // Changes is the wrapped document built by loadModifications. It contains
                    // either my:NewReviewers, rewritten here as my:Person entries, or
                    // my:NewAssignments, rebuilt further down as my:Assignment entries.
                    var assignmentElements = taskComRoot.GetElementsByTagName("my:NewReviewers");
                    if (assignmentElements.Count > 0)
                    {
                        var reviewer = string.Empty;

                        // For parallel tasks, users already assigned a task in the target instance
                        // are removed from ModifiedUsers first, so only new assignees remain.
                        if (!OldWorkflowInstance.SerialTask)
                        {
                            checkParallelTaskUsers(OldWorkflowInstance, site, web, platformWorkFlow);
                        }
                        
                        // Every remaining ModifiedUsers entry sets the flag that allows the
                        // modification to be submitted, even when its lookup fails and it
                        // contributes no XML.
                        for (var ri = 0; ri < OldWorkflowInstance.ModifiedUsers.Count; ri++)
                        {
                            var displayName = string.Empty;
                            var accountID = string.Empty;

                            hasModUserOrDueDateTask = true;
                            if (OldWorkflowInstance.ModifiedUsers[ri] is ReplicatorGroupEntity)
                            {
                                try
                                {
                                    var groupEntity = (ReplicatorGroupEntity) OldWorkflowInstance.ModifiedUsers[ri];

                                    // find the real group so we can get all of the groups info.
                                    groupEntity = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(site, groupEntity, null);

                                    var group = groupEntity.GetSPGroup();
                                    displayName = group.Name;
                                    accountID = group.Name;
                                }
                                catch { }
                            }
                            else
                            {
                                try
                                {
                                    var userEntity = (ReplicatorUserEntity) OldWorkflowInstance.ModifiedUsers[ri];

                                    // find the real user so we can get all of the users info
                                    var realUser = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(site, userEntity, null);
                                    // A user missing on the target falls back to RemapLoginName on
                                    // the source entity, and its remapped UserName and EntityName
                                    // are used.
                                    if (realUser == null)
                                    {
                                        UserOperations.RemapLoginName(userEntity, OperationHost.Connection);
                                        displayName = userEntity.UserName;
                                        accountID = userEntity.EntityName;
                                    }
                                    else
                                    {
                                        displayName = realUser.UserName;
                                        accountID = realUser.EntityName;
                                    }
                                }
                                catch { }
                            }

                            if (displayName != null &&
                                displayName.Length > 0)
                            {
                                reviewer = reviewer + "<my:Person><my:DisplayName>" + SecurityElement.Escape(displayName) +
                                           "</my:DisplayName><my:AccountId>" +
                                           SecurityElement.Escape(accountID) + "</my:AccountId><my:AccountType>User</my:AccountType></my:Person>";
                            }
                        }

                        // The reviewers are replaced only when at least one person resolved;
                        // otherwise the source XML is submitted as captured.
                        if (reviewer.Length > 0)
                        {
                            assignmentElements[0].InnerXml = reviewer;
                        }
                    }
                    else
                    {
                        assignmentElements = taskComRoot.GetElementsByTagName("my:NewAssignments");
                        if (!OldWorkflowInstance.SerialTask)
                        {
                            
                            checkParallelTaskUsers(OldWorkflowInstance, site, web, platformWorkFlow);
                        }

                        // The assignments are rebuilt only when ModifiedUsers exists. Any error
                        // during the rebuild, such as an index past the end of ModifiedUsers, is
                        // swallowed and the captured assignments stay.
                        if (assignmentElements.Count > 0 && OldWorkflowInstance.ModifiedUsers != null)
                        {
                            try
                            {
                                var newAssignments = "";

                                // The indexer returns the first child element named
                                // my:NewAssignments; its my:Assignment descendants are rebuilt in
                                // order.
                                var assignmentElements2 =
                                    taskComRoot["my:NewAssignments"].GetElementsByTagName(
                                        "my:Assignment");

                                var assignmentsUserTraker = 0;

                                for (var i = 0; i < assignmentElements2.Count; i++)
                                {
                                    var newAssigneeUser = "";

                                    var assignmentElement = (XmlElement) assignmentElements2[i];

                                    var usersInAssignment = assignmentElement.GetElementsByTagName("pc:Person");

                                    // Before the first assignment, the index into ModifiedUsers
                                    // skips past the users that came from the parallel-task scan.
                                    // Worked example: 5 ModifiedUsers and 3 pc:Person nodes start
                                    // the first assignment at index 2.
                                    if (i == 0)
                                    {
                                        assignmentsUserTraker = OldWorkflowInstance.ModifiedUsers.Count -
                                                                taskComRoot.GetElementsByTagName
                                                                    ("pc:Person").Count;
                                    }

                                    // Each pc:Person in the assignment consumes the next
                                    // ModifiedUsers entry, remapped through the two-argument
                                    // getRemappedUserData overload.
                                    for (var u = 0;
                                         u < usersInAssignment.Count;
                                         u++)
                                    {
                                        //remap the users and groups
                                        newAssigneeUser =
                                            newAssigneeUser +
                                            getRemappedUserData(OldWorkflowInstance.ModifiedUsers[assignmentsUserTraker], site);
                                        assignmentsUserTraker++;
                                    }


                                    if (usersInAssignment.Count > 0)
                                        hasModUserOrDueDateTask = true;

                                    // Each rebuilt assignment keeps the source's AssignmentType
                                    // and Stage text; only the assignee persons change.
                                    newAssignments = newAssignments + "<my:Assignment><my:Assignee>" + newAssigneeUser +
                                                     "</my:Assignee>";

                                    var assignmentTypeElement =
                                        assignmentElement.GetElementsByTagName("my:AssignmentType");
                                    var stageElement = assignmentElement.GetElementsByTagName("my:Stage");

                                    newAssignments = newAssignments + "<my:AssignmentType>" +
                                                     assignmentTypeElement[0].InnerText +
                                                     "</my:AssignmentType><my:Stage>" +
                                                     stageElement[0].InnerText + "</my:Stage>";

                                    newAssignments = newAssignments + "</my:Assignment>";
                                }

                                assignmentElements[0].InnerXml = newAssignments;
                            }
                            catch { }
                        }
                    }

                    // The due date is read from my:DueDate, with my:DueDateforAllTasks as the
                    // fallback. It is reparsed with the current culture and written as yyyy-MM-dd.
                    var dueDate = taskComRoot.GetElementsByTagName("my:DueDate");
                    if (dueDate.Count == 0)
                    {
                        dueDate = taskComRoot.GetElementsByTagName("my:DueDateforAllTasks");
                    }
                    if (dueDate.Count > 0 && (dueDate[0].InnerText.Length > 0))
                    {
                        dueDate[0].InnerText = Convert.ToDateTime(dueDate[0].InnerText).ToString("yyyy-MM-dd");
                    }

                    try
                    {
                        // The flag is set only where a modified user was processed or an
                        // assignment had persons. Without it the assignee modification is not
                        // submitted.
                        if (hasModUserOrDueDateTask)
                        {
                            var indexToUseModification = 0;
                            // The first modification whose context mentions :Assignee or
                            // :NewReviewers is used. If none does, index 0 is used.
                            for (var i = 0; i < platformWorkFlow.Modifications.Count; i++)
                            {
                                if (platformWorkFlow.Modifications[i].ContextData.Contains(":Assignee") ||
                                    platformWorkFlow.Modifications[i].ContextData.Contains(":NewReviewers"))
                                {
                                    indexToUseModification = i;
                                    break;
                                }
                            }
                            // The rewritten Changes document is submitted as the context data of
                            // the chosen modification.
                            site.GetSPSite().WorkflowManager.ModifyWorkflow(platformWorkFlow,
                                                                        platformWorkFlow.Modifications[
                                                                            indexToUseModification],
                                                                        taskComXmlDoc.InnerXml);
                            // With a history-derived initiator and a known CreatedDate, the
                            // history rows are rewritten using the public overload. The date is
                            // passed as text in dd-MMM-yyyy hh:mm:ss tt form, and the current web
                            // user's name is replaced by the initiator's name.
                            if (OldWorkflowInstance.TaskInitiator != null)
                            {
                                
                                var userOperation = new UserOperations(OperationHost);
                                OldWorkflowInstance.TaskInitiator = (ReplicatorUserEntity) userOperation.FindEntity(site, OldWorkflowInstance.TaskInitiator, null);
                                var adminUserResdasd = OldWorkflowInstance.TaskInitiator.GetSPUser();
                                
                                if (OldWorkflowInstance.CreatedDate != DateTime.MinValue)
                                {
                                    
                                    updateWorkflowHistory(targetWorkflowInstance,
                                                          site,
                                                          platformWorkFlow.HistoryList.SchemaXml,
                                                          platformWorkFlow.HistoryListId.ToString(),
                                                          OldWorkflowInstance.CreatedDate.ToString("dd-MMM-yyyy hh:mm:ss tt"),
                                                          platformWorkFlow.ItemId.ToString(),
                                                          platformWorkFlow.InstanceId.ToString(),
                                                          adminUserResdasd.ID.ToString(),
                                                          web.GetSPWeb().CurrentUser.Name,
                                                          adminUserResdasd.Name);
                                    
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Second pass: a due-date change is submitted separately from any assignee change.
                var dueDateModification = string.Empty;

                if (platformWorkFlow.Modifications.Count > 0)
                {
                    // The rebuilt due-date XML is kept; it is empty or null when nothing changed.
                    dueDateModification = updateDueDate(platformWorkFlow,
                                  OldWorkflowInstance.DueDateModification);
                }

                // updateDueDate returns null when neither the date nor the description differs,
                // and then nothing is submitted.
                if (!string.IsNullOrEmpty(dueDateModification))
                {
                        try
                        {
                            var indexToUseModification = 0;
                            for (var i = 0; i < platformWorkFlow.Modifications.Count; i++)
                            {
                                // The due-date modification is the first one mentioning :DueDate
                                // but not :Assignee, the same rule updateDueDate uses to read the
                                // current values. If none matches, index 0 is used.
                                if (platformWorkFlow.Modifications[i].ContextData.Contains(":DueDate") && !platformWorkFlow.Modifications[i].ContextData.Contains(":Assignee"))
                                {
                                    indexToUseModification = i;
                                    break;
                                }
                            }
                            site.GetSPSite().WorkflowManager.ModifyWorkflow(platformWorkFlow,
                                                                        platformWorkFlow.Modifications[
                                                                            indexToUseModification],
                                                                        dueDateModification);
                            // For this pass the initiator and created date are taken from the
                            // target entity, and the user is looked up on the web rather than the
                            // site.
                            if (targetWorkflowInstance.TaskInitiator != null)
                            {   
                                var userOperation = new UserOperations(OperationHost);
                                OldWorkflowInstance.TaskInitiator = (ReplicatorUserEntity) userOperation.FindEntity(web, targetWorkflowInstance.TaskInitiator, targetWorkflowInstance.TaskInitiator);
                                var adminUserResdasd = OldWorkflowInstance.TaskInitiator.GetSPUser();
                                if (targetWorkflowInstance.CreatedDate != DateTime.MinValue)
                                {
                                    updateWorkflowHistory(targetWorkflowInstance,
                                                          site,
                                                          platformWorkFlow.HistoryList.SchemaXml,
                                                          platformWorkFlow.HistoryListId.ToString(),
                                                          targetWorkflowInstance.CreatedDate.ToString("dd-MMM-yyyy hh:mm:ss tt"),
                                                          platformWorkFlow.ItemId.ToString(),
                                                          platformWorkFlow.InstanceId.ToString(),
                                                          adminUserResdasd.ID.ToString(),
                                                          web.GetSPWeb().CurrentUser.Name,
                                                          adminUserResdasd.Name);
                                }
                            }
                        }
                        catch { }
                }
            }
        }

        /// <summary>
        /// Cancels the target's platform workflow. A null parent raises a Minor ReplicatorException
        /// before anything is cancelled. Any failure from CancelWorkflow, including a null
        /// PlatformEntity, is swallowed.
        /// </summary>
        public void DeleteWorkflow(IEntity TargetEntity,
                               IEntity ParentEntity)
        {
            var targetWorkflow = (ListItemWorkflowInstanceEntity) TargetEntity;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow", "Begin");

            if (ParentEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"),
                                                   ReplicatorException.Level.Minor);
            try
            {
                SPWorkflowManager.CancelWorkflow((SPWorkflow) targetWorkflow.PlatformEntity);
            }
            catch { }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow", "End");
        }

        /// <summary>
        /// Reads the source instance's settings. The workflow is taken from the item's workflows by
        /// id. From it come the initiator (the workflow's AuthorUser), BaseId, IsDeclarative and
        /// the template name. For templates other than the two named constants it also collects
        /// task assignees into Users, adds account ids from a person-bearing modification, and
        /// concatenates all modification context data into WorkflowModification. The association
        /// name and created time are set last.
        /// </summary>
        private void loadWorkFlowSettings(ListItemWorkflowInstanceEntity ListItemWorkflowInstanceEntity,
                                          ReplicatorWebEntity Web,
                                          SPListItem listItem,
                                          Guid WorkflowID)
        {
            SPWorkflow workflow = null;
            // GetItemWorkflows lists every workflow of the item, not just active ones, so
            // completed instances can be read as well.
            var workFlowColl = Web.GetSPWeb().Site.WorkflowManager.GetItemWorkflows(listItem);

            var parentList = new ReplicatorListEntity();
            parentList.SetSPList(Web,
                                 listItem.ParentList);
            ListItemWorkflowInstanceEntity.ListTitle = parentList.Title;

            var parentSite = Web.ParentSite;

            // If the id is not in the collection, or any property read fails, the error is
            // swallowed and workflow stays null. Then no setting except ListTitle is filled.
            try
            {
                workflow = workFlowColl[WorkflowID];
                ListItemWorkflowInstanceEntity.WorkflowInitiator = new ReplicatorUserEntity();
                ListItemWorkflowInstanceEntity.WorkflowInitiator.SetSPUser(parentSite,
                                                                           workflow.AuthorUser);
                ListItemWorkflowInstanceEntity.BaseId = workflow.ParentAssociation.BaseId;
                ListItemWorkflowInstanceEntity.IsDeclarative = workflow.ParentAssociation.IsDeclarative;
            }
            catch { }

            if (workflow != null)
            {
                SPWorkflowAssociation association = null;

                // An ArgumentNullException reading the association becomes a
                // WORKFLOW_ASSOCIATION_MISSING exception, thrown with false as its second
                // argument.
                try
                {
                    association = workflow.ParentAssociation;
                }
                catch (ArgumentNullException)
                {
                    ReplicatorException.ThrowException(ResourceText.GetString("WORKFLOW_ASSOCIATION_MISSING"), false);
                }

                if (association.BaseTemplate != null)
                {
                    ListItemWorkflowInstanceEntity.BaseTemplateName = association.BaseTemplate.Name;
                }

                if (ListItemWorkflowInstanceEntity.BaseTemplateName != null &&
                    !ListItemWorkflowInstanceEntity.BaseTemplateName.Equals(DISPOSITION_APPROVAL_BASE_TEMPLATE_NAME) &&
                    !ListItemWorkflowInstanceEntity.BaseTemplateName.Equals(THREE_STATE_BASE_TEMPLATE_NAME))
                {
                    SPWorkflowTaskCollection tasks = null;
                    var waitTimePassed = 0;
                    // Polls in 50 ms steps up to the configured maximum. Example: a maximum of
                    // 1000 allows up to 20 sleeps of 50 ms. A completed workflow sets the maximum
                    // to 0, which gives one fetch and at most one 50 ms sleep.
                    var maxWaitTime = OperationHost.GetConfiguration<int>("Replicator.Settings.GeneralSettings.MaxWorkflowTaskWaitTime");
                    var waitTime = 50;

                    if (workflow.IsCompleted)
                    {
                        maxWaitTime = 0;
                    }

                    //Sometimes the SPWorkflowTasks are not populated when querying the associated workflow object.  Allow up to the configured wait time for this processing to occur
                    do
                    {
                        // Tasks are fetched only while the internal state has the Running or
                        // Completed bit. In any other state the loop just sleeps and retries.
                        if (((workflow.InternalState & SPWorkflowState.Running) ==
                             SPWorkflowState.Running)
                            ||
                            ((workflow.InternalState & SPWorkflowState.Completed) ==
                             SPWorkflowState.Completed))
                        {
                            tasks = parentSite.GetSPSite().WorkflowManager.GetWorkflowTasks(listItem,
                                                                                            workflow);
                            if (tasks.Count > 0 || maxWaitTime == 0)
                                break;
                        }

                        waitTimePassed = waitTimePassed + waitTime;
                        Thread.Sleep(waitTime);
                    } while (waitTimePassed < maxWaitTime);

                    // When the state never matched, tasks stays null and Users is set to null,
                    // which later tells StartWorkFlow to keep the source reviewers.
                    if (tasks != null)
                    {
                        foreach (SPWorkflowTask task in tasks)
                        {
                            // Get the AssignedTo field for the workflow
                            var workFlow_AgsignedToField = Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo;

                            if (workFlow_AgsignedToField != Guid.Empty)
                            {
                                // Convert the AssignedTo field value into the appropriate type of users marked to be involved in the workflow

                                var isGroup = false;

                                var assignedto = (SPFieldUser) task.Fields[
                                    workFlow_AgsignedToField];

                                var workflowTaskUser =
                                    (UserField) FieldFactory.Create(OperationHost.Connection,
                                                                        Web,
                                                                        assignedto,
                                                                        task.Versions[0],
                                                                        false,
                                                                        OperationHost);

                                // A task with no AssignedTo value adds nothing. Otherwise the
                                // value is parsed into an SPFieldUserValue against the web.
                                if (task[workFlow_AgsignedToField] != null)
                                {
                                    var taskUser = new SPFieldUserValue(Web.GetSPWeb(),
                                                                        task[workFlow_AgsignedToField].ToString());

                                    // A value that does not resolve to an SPUser is treated as a
                                    // group. The group is looked up on the site by its lookup
                                    // text.
                                    if (taskUser.User == null)
                                        isGroup = true;

                                    if (isGroup)
                                    {
                                        var taskGroup = new ReplicatorGroupEntity();
                                        taskGroup.EntityName = taskUser.LookupValue;

                                        taskGroup = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(parentSite, taskGroup, null);
                                        ListItemWorkflowInstanceEntity.Users.Add(taskGroup);
                                    }
                                    else
                                    {
                                        var taskUserEntity = new ReplicatorUserEntity();
                                        taskUserEntity.SetSPUser(parentSite,
                                                              taskUser.User);
                                        ListItemWorkflowInstanceEntity.Users.Add(taskUserEntity);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        ListItemWorkflowInstanceEntity.Users = null;
                    }

                    // After a fixed one-second pause, the workflow is fetched again by id, so the
                    // modifications read below come from a fresh instance.
                    Thread.Sleep(1000);
                    //do the assignees object and approver groups

                    var currentWorkFlow =
                        parentSite.GetSPSite().WorkflowManager.GetItemWorkflows(listItem)[WorkflowID];

                    // Person ids are read from modifications only when there are more than two.
                    // The first modification whose context contains ":Person" supplies them.
                    if (currentWorkFlow.Modifications.Count > 2)
                    {
                        var changedAssigneeUserContext = string.Empty;

                        for (var i = 0; i < currentWorkFlow.Modifications.Count; i++)
                        {
                            if (currentWorkFlow.Modifications[i].ContextData.Contains(":Person"))
                            {
                                changedAssigneeUserContext = currentWorkFlow.Modifications[i].ContextData;
                                break;
                            }
                        }

                        var tempAssigneeUserDoc = new XmlDocument();
                        var xmlToUseTempWorkflowModification =
                            "<my:myFields xml:lang=\"en-us\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\"></my:myFields>";
                        tempAssigneeUserDoc.LoadXml(xmlToUseTempWorkflowModification);
                        var tempAssigneeUserRoot = tempAssigneeUserDoc.DocumentElement;

                        // The context is wrapped in a my:myFields root. my:Person elements are
                        // searched first, and pc:Person when none exist.
                        tempAssigneeUserRoot.InnerXml = changedAssigneeUserContext;
                        var tempPersonElementsList = tempAssigneeUserRoot.GetElementsByTagName("my:Person");
                        if (tempPersonElementsList.Count == 0)
                        {
                            tempPersonElementsList = tempAssigneeUserRoot.GetElementsByTagName("pc:Person");
                        }

                        for (var i = 0; i < tempPersonElementsList.Count; i++)
                        {
                            var childrenNodes = tempPersonElementsList[i].ChildNodes;
                            // The child scan starts at index 1, so a person's first child is never
                            // taken as the account id. The first later child whose name contains
                            // :AccountId is resolved as a user and added to Users.
                            for (var cI = 1; cI < childrenNodes.Count; cI++)
                            {
                                if (childrenNodes[cI].Name.Contains(":AccountId"))
                                {
                                    var userEntity = new ReplicatorUserEntity();
                                    userEntity.EntityName = childrenNodes[cI].InnerText.Trim();

                                    userEntity = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(parentSite, userEntity, null);
                                    ListItemWorkflowInstanceEntity.Users.Add(userEntity);
                                    break;
                                }
                            }
                        }
                    }

                    // All non-empty context data is concatenated in collection order; for example
                    // "<a/>" and "<b/>" give "<a/><b/>". StartWorkFlow later parses this string as
                    // children of a myFields root.
                    var workflowModification = string.Empty;
                    foreach (SPWorkflowModification modification in currentWorkFlow.Modifications)
                        if (modification.ContextData.Length > 0)
                            workflowModification = workflowModification + modification.ContextData;

                    ListItemWorkflowInstanceEntity.WorkflowModification = workflowModification;
                }

                ListItemWorkflowInstanceEntity.WorkflowAssociationName = association.Name;

                var historyList = workflow.HistoryList;

                // The created time is stored for the history rewrite, where it is written into the
                // Occurred, tp_Modified and tp_Created columns.
                ListItemWorkflowInstanceEntity.WorkflowCreated = workflow.Created;
            }
        }

        /// <summary>
        /// Maps the history list's static field names WorkflowInstance, Item and Occurred to their
        /// ColName values from the schema XML. It then builds a query for the latest Occurred value
        /// of this item and instance, and passes it to the connection artifact for the site when
        /// one exists.
        /// </summary>
        public DateTime getWorkflowHistoryCreateDate(ReplicatorSiteEntity Site,
                                               string historySchema,
                                               string historyListId,
                                               string itemId,
                                               string workflowInstanceId)
        {
            var createDate = DateTime.Now;
            var myListWorkflow_WorkflowInstanceName = string.Empty;
            var myListWorkflow_ItemName = string.Empty;
            var myListWorkflow_CreatedDateIdName = string.Empty;

            var doc = new XmlDocument();
            doc.LoadXml(historySchema);
            var fieldNodes = doc.GetElementsByTagName("Field");
            // Fields without a StaticName are skipped. A static name that appears more than once
            // keeps the ColName of its last occurrence.
            foreach (XmlNode node in fieldNodes)
            {
                if (node.Attributes["StaticName"] != null)
                {
                    if (node.Attributes["StaticName"].Value.Equals("WorkflowInstance"))
                    {
                        myListWorkflow_WorkflowInstanceName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Item"))
                    {
                        myListWorkflow_ItemName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Occurred"))
                    {
                        myListWorkflow_CreatedDateIdName = node.Attributes["ColName"].Value;
                    }
                }
            }

            var sqlForWFHistory = string.Empty;

            // List and instance ids are wrapped in braces inside quotes, and the item id is
            // inserted unquoted. Example: item 7 gives "<item column> = 7".
            sqlForWFHistory = "select Max(" + myListWorkflow_CreatedDateIdName + ") AS CreatedDate from AllUserData WHERE tp_ListId ='{" + historyListId + "}' AND " + myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_WorkflowInstanceName + " = '{" + workflowInstanceId + "}'";

            var connection = (ISOMConnectionArtifact) OperationHost.Connection.FetchConnectionArtifactForEntity(Site);
            if (connection != null)
                connection.GetWorkflowHistoryCreateDate(sqlForWFHistory);

            return createDate;
        }

        /// <summary>
        /// Loads what ModifyWorkFlow needs. A missing instance, or one with an empty AssociationId,
        /// raises the Minor REPLICATION_NOT_NEEDED exception, which FillEntity reports as a
        /// warning. It then sets SerialTask from the association XML and, for parallel tasks,
        /// collects task assignees into ModifiedUsers. With more than two modifications it captures
        /// the assignee and due-date contexts. Finally it reads the history-derived CreatedDate and
        /// TaskInitiator and sets the history flags.
        /// </summary>
        private void loadModifications(ListItemWorkflowInstanceEntity ListItemWorkflowInstanceEntity,
                                       ReplicatorListItemEntity ListItemEntity,
                                       ReplicatorWebEntity Web,
                                       Guid WorkflowId)
        {
            SPWorkflow workflow = null;
            var item = default(SPListItem);
            item = ListItemEntity.GetSPListItem();
            var workFlowColl = Web.GetSPWeb().Site.WorkflowManager.GetItemWorkflows(item);
            var parentSite = Web.ParentSite;

            try
            {
                workflow = workFlowColl[WorkflowId];
                // An instance with no association is treated the same as a missing one.
                if (workflow.AssociationId ==
                    Guid.Empty)
                {
                    workflow = null;
                }
            }
            catch { }

            if (workflow == null)
                ReplicatorException.ThrowException(ResourceText.GetString("REPLICATION_NOT_NEEDED"),
                                                   ReplicatorException.Level.Minor);

            ListItemWorkflowInstanceEntity.WorkflowAssociationName = workflow.ParentAssociation.Name;

            //get the serial task
            var workflowAssociation = new XmlDocument();

            // Without association data, SerialTask keeps its existing value.
            if (!string.IsNullOrEmpty(workflow.ParentAssociation.AssociationData))
            {
                workflowAssociation.LoadXml(workflow.ParentAssociation.AssociationData);
                var root = workflowAssociation.DocumentElement;

                //Change the statement to check SerialTask xml element exist then check for true or if its None 
                var serialTaskElement = root.GetElementsByTagName("my:CreateTasksInSerial");
                // my:CreateTasksInSerial must read exactly "true". Otherwise d:AssignmentType is
                // compared with "serial" ignoring case, so "Serial" counts as serial.
                if (serialTaskElement.Count > 0)
                {
                    ListItemWorkflowInstanceEntity.SerialTask =
                        serialTaskElement[0].InnerText.Equals("true");
                }
                else
                {
                    serialTaskElement = root.GetElementsByTagName("d:AssignmentType");
                    if (serialTaskElement.Count > 0)
                    {
                        ListItemWorkflowInstanceEntity.SerialTask =
                        serialTaskElement[0].InnerText.Equals("serial",
                                                              StringComparison.OrdinalIgnoreCase);
                    }
                }
            }


            // Only parallel workflows list their task assignees here. checkParallelTaskUsers on
            // the target later removes the ones already assigned there.
            if (!ListItemWorkflowInstanceEntity.SerialTask)
            {
                var tasks = parentSite.GetSPSite().WorkflowManager.GetWorkflowTasks(item,
                                                                                    workflow);
                var count = tasks.Count;
                foreach (SPWorkflowTask task in
                    tasks)
                {
                    if (task[Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo] !=
                        null)
                    {
                        var isGroup = false;
                        var assignedto =
                            (SPFieldUser)
                            task.Fields[Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo];
                        var workflow_System_UserField =
                            new UserField(OperationHost.Connection, Web, assignedto, task.Versions[0], false);

                        var taskUser =
                            new SPFieldUserValue(Web.GetSPWeb(),
                                                 task[Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo].ToString());

                        if (taskUser.User == null)
                            isGroup = true;

                        if (isGroup)
                        {
                            var taskGroup = new ReplicatorGroupEntity();
                            taskGroup.EntityName = taskUser.LookupValue;

                            taskGroup = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(parentSite, taskGroup, null);
                            ListItemWorkflowInstanceEntity.ModifiedUsers.Add(taskGroup);
                        }
                        else
                        {
                            var taskUserEntity = new ReplicatorUserEntity();
                            taskUserEntity.SetSPUser(parentSite,
                                                  taskUser.User);
                            ListItemWorkflowInstanceEntity.ModifiedUsers.Add(taskUserEntity);
                        }
                    }
                }                
            }

            // Modification contexts are captured only when there are more than two modifications.
            // With two or fewer, Changes, DueDateModification and the extra ModifiedUsers stay
            // unset.
            if (workflow.Modifications.Count > 2)
            {
                var changedAssigneeUserContext = string.Empty;

                // The loop does not stop at the first match, so the last context mentioning
                // :Assignee or :NewReviewers wins. A context containing both an assignee and
                // :DueDate goes to the assignee slot, not to DueDateModification.
                for (var i = 0; i < workflow.Modifications.Count; i++)
                {
                    if (workflow.Modifications[i].ContextData.Contains(":Assignee") || workflow.Modifications[i].ContextData.Contains(":NewReviewers"))
                    {
                        changedAssigneeUserContext = workflow.Modifications[i].ContextData;
                    }
                    else if (workflow.Modifications[i].ContextData.Contains(":DueDate"))
                    {
                        ListItemWorkflowInstanceEntity.DueDateModification = workflow.Modifications[i].ContextData;
                    }
                    
                }
                
                var tempAssigneeUserDoc = new XmlDocument();
                var xmlToUseTempWorkflowModification =
                    "<my:myFields xml:lang=\"en-us\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\"></my:myFields>";
                tempAssigneeUserDoc.LoadXml(xmlToUseTempWorkflowModification);
                var tempAssigneeUserRoot = tempAssigneeUserDoc.DocumentElement;

                tempAssigneeUserRoot.InnerXml = changedAssigneeUserContext;
                var tempPersonElementsList = tempAssigneeUserRoot.GetElementsByTagName("my:Person");
                if (tempPersonElementsList.Count == 0)
                {
                    tempPersonElementsList = tempAssigneeUserRoot.GetElementsByTagName("pc:Person");                    
                }

                // Account ids are read the same way as in loadWorkFlowSettings: from the second
                // child onward, first :AccountId per person. They are appended to ModifiedUsers
                // after any task assignees.
                for (var i = 0; i < tempPersonElementsList.Count; i++)
                {
                    var childrenNodes = tempPersonElementsList[i].ChildNodes;
                    for (var cI = 1; cI < childrenNodes.Count; cI++)
                    {
                        if (childrenNodes[cI].Name.Contains(":AccountId"))
                        {
                            var userEntity = new ReplicatorUserEntity();
                            userEntity.EntityName = childrenNodes[cI].InnerText.Trim();

                            userEntity = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(parentSite, userEntity, null);
                            ListItemWorkflowInstanceEntity.ModifiedUsers.Add(userEntity);
                            break;
                        }
                    }
                }

                // Changes keeps the whole wrapped document, whose root is my:myFields.
                // ModifyWorkFlow reloads it and submits its InnerXml.
                ListItemWorkflowInstanceEntity.Changes = tempAssigneeUserDoc.InnerXml;
            }

            // All three history calls share one try. A failure in any of them skips the remaining
            // calls and is swallowed.
            try
            {
                ListItemWorkflowInstanceEntity.CreatedDate = getWorkflowHistoryCreateDate(parentSite,
                                                                                workflow.HistoryList.SchemaXml,
                                                                                workflow.HistoryListId.ToString(),
                                                                                workflow.ItemId.ToString(),
                                                                                workflow.InstanceId.ToString());

                ListItemWorkflowInstanceEntity.TaskInitiator = getWorkflowApprover(parentSite,
                                                                                   workflow.HistoryList.SchemaXml,
                                                                                   workflow.HistoryListId.ToString(),
                                                                                   workflow.ItemId.ToString(),
                                                                                   workflow.InstanceId.ToString());

                updateWorkflowHistoryFlag(parentSite,
                                          workflow.HistoryList.SchemaXml,
                                          workflow.HistoryListId.ToString(),
                                          workflow.ItemId.ToString(),
                                          workflow.InstanceId.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Derives the task initiator from workflow history. It selects the Outcome text of the
        /// newest row (highest tp_ID) for this item and instance whose Event column equals 6. The
        /// text after the first " by " up to the next space is taken as a login name and resolved
        /// on the site. Returns null when there is no result or no name.
        /// </summary>
        internal ReplicatorUserEntity getWorkflowApprover(ReplicatorSiteEntity Site,
                                     string historySchema,
                                     string historyListId,
                                     string itemId,
                                     string workflowInstanceId)
        {
            
            var myListWorkflow_WorkflowInstanceName = string.Empty;
            var myListWorkflow_ItemName = string.Empty;
            var myListWorkflow_EventName = string.Empty;
            var myListWorkflow_OutcomeName = string.Empty;


            var doc = new XmlDocument();
            doc.LoadXml(historySchema);
            var fieldNodes = doc.GetElementsByTagName("Field");
            foreach (XmlNode node in fieldNodes)
            {
                if (node.Attributes["StaticName"] != null)
                {
                    if (node.Attributes["StaticName"].Value.Equals("WorkflowInstance"))
                    {
                        myListWorkflow_WorkflowInstanceName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Item"))
                    {
                        myListWorkflow_ItemName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Event"))
                    {
                        myListWorkflow_EventName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Outcome"))
                    {
                        myListWorkflow_OutcomeName = node.Attributes["ColName"].Value;
                    }
                }
            }


            var sqlForwfHistory = string.Empty;

            sqlForwfHistory = "select TOP 1 " + myListWorkflow_OutcomeName +
                              " from AllUserData WHERE tp_ListId ='{" + historyListId + "}' AND " + myListWorkflow_ItemName + " = " + itemId +
                              " AND " +
                              myListWorkflow_WorkflowInstanceName + " = '{" + workflowInstanceId + "}' AND " +
                              myListWorkflow_EventName + " = " + 6 + "  Order by tp_ID DESC";

            var userResult = string.Empty;
            var connection = (ISOMConnectionArtifact) OperationHost.Connection.FetchConnectionArtifactForEntity(Site);
            if (connection != null)
                userResult = connection.GetWorkflowData(sqlForwfHistory);

            if (string.IsNullOrEmpty(userResult))
                return null;

            // Example: "Approved by user1 today" yields "user1". Without " by ", IndexOf returns
            // -1 and the text from index 3 is taken.
            var workflowUser = userResult.Substring(userResult.IndexOf(" by ") + 4);

            if (workflowUser.Contains(" "))
                workflowUser = workflowUser.Substring(0, workflowUser.IndexOf(" "));

            if (string.IsNullOrEmpty(workflowUser))
                return null;

            var returnValue = new ReplicatorUserEntity();
            returnValue.EntityName = workflowUser;
            returnValue = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(Site, returnValue, null);

            return returnValue;
        }

        /// <summary>
        /// Sets bit15 to 0 on this instance's history rows where it is null. It also sets bit16 to
        /// 0 where the Outcome column is not null and bit16 is null. Both statements are sent as
        /// one batch through the site's connection artifact. Rows already set are left alone, so
        /// repeated calls change nothing more.
        /// </summary>
        internal void updateWorkflowHistoryFlag(ReplicatorSiteEntity  Site,
                                               string historySchema,
                                               string historyListId,
                                               string itemId,
                                               string workflowInstanceId)
        {
            var myListWorkflow_WorkflowInstanceName = string.Empty;
            var myListWorkflow_ItemName = string.Empty;
            var myListWorkflow_OutcomeName = string.Empty;

            var doc = new XmlDocument();
            doc.LoadXml(historySchema);
            var fieldNodes = doc.GetElementsByTagName("Field");
            foreach (XmlNode node in fieldNodes)
            {
                if (node.Attributes["StaticName"] != null)
                {
                    if (node.Attributes["StaticName"].Value.Equals("WorkflowInstance"))
                    {
                        myListWorkflow_WorkflowInstanceName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Item"))
                    {
                        myListWorkflow_ItemName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Outcome"))
                    {
                        myListWorkflow_OutcomeName = node.Attributes["ColName"].Value;
                    }
                }
            }

            var sqlForwfHistory = string.Empty;


            sqlForwfHistory =
                "UPDATE AllUserData SET bit15 = 0" +
                "\tWHERE tp_ListId = '{" + historyListId + "}' AND " +
                myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_WorkflowInstanceName +
                " = '{" + workflowInstanceId +
                "}'  AND (bit15 IS NULL); UPDATE AllUserData SET bit16 = 0" +
                "\tWHERE tp_ListId = '{" + historyListId + "}' AND " +
                myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_OutcomeName +
                " IS NOT NULL  AND " +
                myListWorkflow_WorkflowInstanceName + " = '{" + workflowInstanceId + "}'  AND (bit16 IS NULL)";

            var connection = (ISOMConnectionArtifact) OperationHost.Connection.FetchConnectionArtifactForEntity(Site);
            if (connection != null)
                connection.UpdateWorkflowHistoryFlag(sqlForwfHistory);
        }

        /// <summary>
        /// Rewrites this instance's history rows. The Occurred, tp_Modified and tp_Created columns
        /// get Entity.WorkflowCreated in ISO "s" form (yyyy-MM-ddTHH:mm:ss). The user column gets
        /// userId, and sourceUser is replaced by destUser in the Description and Outcome text. Only
        /// rows whose bit15 or bit16 is still null are touched, and the Workflow row's Created and
        /// Modified are also reset.
        /// </summary>
        private void updateWorkflowHistory(ListItemWorkflowInstanceEntity Entity,

                                           ReplicatorSiteEntity Site,
                                           string historySchema,
                                           string historyListId,
                                           string itemId,
                                           string workflowInstanceId, string userId, string sourceUser, string destUser)
        {
            var myListWorkflow_WorkflowInstanceName = string.Empty;
            var myListWorkflow_ItemName = string.Empty;
            var myListWorkflow_OutcomeName = string.Empty;
            var myListWorkflow_CreatedDate = string.Empty;
            var myListWorkflow_UserName = string.Empty;
            var myListWorkflow_DescriptionName = string.Empty;

            // Single quotes are doubled before the names are embedded in SQL literals; for example
            // "it's" becomes "it''s".
            sourceUser = escapeSqlLiteral(sourceUser);
            destUser = escapeSqlLiteral(destUser);

            var doc = new XmlDocument();
            doc.LoadXml(historySchema);
            var fieldNodes = doc.GetElementsByTagName("Field");
            foreach (XmlNode node in fieldNodes)
            {
                if (node.Attributes["StaticName"] != null)
                {
                    if (node.Attributes["StaticName"].Value.Equals("WorkflowInstance"))
                    {
                        myListWorkflow_WorkflowInstanceName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Item"))
                    {
                        myListWorkflow_ItemName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Outcome"))
                    {
                        myListWorkflow_OutcomeName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Occurred"))
                    {
                        myListWorkflow_CreatedDate = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Description"))
                    {
                        myListWorkflow_DescriptionName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("User"))
                    {
                        myListWorkflow_UserName = node.Attributes["ColName"].Value;
                    }
                }
            }

            var sqlForwfHistory = string.Empty;

            sqlForwfHistory =
                "UPDATE AllUserData SET " + myListWorkflow_CreatedDate + " = CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "') , bit15 = 0, tp_Modified= CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "') , tp_Created = CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "') , " + myListWorkflow_UserName + " = " +
                userId + "," + myListWorkflow_DescriptionName + " = REPLACE(" + myListWorkflow_DescriptionName + ",'" +
                sourceUser + "','" + destUser + "') WHERE tp_ListId = '{" + historyListId + "}' AND " +
                myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_WorkflowInstanceName +
                " = '{" + workflowInstanceId +
                "}'  AND (bit15 IS NULL); UPDATE AllUserData SET bit16 = 0," +
                myListWorkflow_OutcomeName + " = REPLACE(" + myListWorkflow_OutcomeName + ",'" + sourceUser +
                "','" + destUser + "') WHERE tp_ListId = '{" + historyListId + "}' AND " +
                myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_WorkflowInstanceName +
                " = '{" + workflowInstanceId + "}'  AND (bit16 IS NULL) AND " +
                myListWorkflow_OutcomeName + " IS NOT NULL; ";

            // On the WSS30 version, the Workflow row's Author is also set to userId; on other
            // versions only the dates change.
            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
            {
                sqlForwfHistory = sqlForwfHistory + "UPDATE Workflow SET Modified = CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "') , Created= CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "'), Author = " + userId + " " +
                              "WHERE Id = '{" + workflowInstanceId + "}'";
            }
            else
            {
                sqlForwfHistory = sqlForwfHistory + "UPDATE Workflow SET Modified = CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "') , Created= CONVERT(DateTime,'" + Entity.WorkflowCreated.ToString("s") + "')  " +
                              "WHERE Id = '{" + workflowInstanceId + "}'";
            }

            var connection = (ISOMConnectionArtifact) OperationHost.Connection.FetchConnectionArtifactForEntity(Site);
            if (connection != null)
                connection.UpdateWorkflowHistoryFlag(sqlForwfHistory);
        }

        /// <summary>
        /// Same rewrite as the private overload, with two differences: historyDate is inserted as
        /// given inside CONVERT(DateTime,'...'), and the Workflow table is not updated. The
        /// caller's date text must be a format SQL Server's conversion accepts; ModifyWorkFlow
        /// passes dd-MMM-yyyy hh:mm:ss tt.
        /// </summary>
        internal void updateWorkflowHistory(ListItemWorkflowInstanceEntity Entity,

                                           ReplicatorSiteEntity Site,
                                           string historySchema,
                                           string historyListId, string historyDate,
                                           string itemId,
                                           string workflowInstanceId, string userId, string sourceUser, string destUser)
        {
            var myListWorkflow_WorkflowInstanceName = string.Empty;
            var myListWorkflow_ItemName = string.Empty;
            var myListWorkflow_OutcomeName = string.Empty;
            var myListWorkflow_CreatedDate = string.Empty;
            var myListWorkflow_UserName = string.Empty;
            var myListWorkflow_DescriptionName = string.Empty;

            sourceUser = escapeSqlLiteral(sourceUser);
            destUser = escapeSqlLiteral(destUser);

            var doc = new XmlDocument();
            doc.LoadXml(historySchema);
            var fieldNodes = doc.GetElementsByTagName("Field");
            foreach (XmlNode node in fieldNodes)
            {
                if (node.Attributes["StaticName"] != null)
                {
                    if (node.Attributes["StaticName"].Value.Equals("WorkflowInstance"))
                    {
                        myListWorkflow_WorkflowInstanceName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Item"))
                    {
                        myListWorkflow_ItemName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Outcome"))
                    {
                        myListWorkflow_OutcomeName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Occurred"))
                    {
                        myListWorkflow_CreatedDate = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("Description"))
                    {
                        myListWorkflow_DescriptionName = node.Attributes["ColName"].Value;
                    }
                    else if (node.Attributes["StaticName"].Value.Equals("User"))
                    {
                        myListWorkflow_UserName = node.Attributes["ColName"].Value;
                    }
                }
            }

            var sqlForwfHistory = string.Empty;

            sqlForwfHistory =
                "UPDATE AllUserData SET " + myListWorkflow_CreatedDate + " = CONVERT(DateTime,'" + historyDate + "') , bit15 = 0, tp_Modified= CONVERT(DateTime,'" + historyDate + "') , tp_Created = CONVERT(DateTime,'" + historyDate + "') , " + myListWorkflow_UserName + " = " +
                userId + "," + myListWorkflow_DescriptionName + " = REPLACE(" + myListWorkflow_DescriptionName + ",'" +
                sourceUser + "','" + destUser + "') WHERE tp_ListId = '{" + historyListId + "}' AND " +
                myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_WorkflowInstanceName +
                " = '{" + workflowInstanceId +
                "}'  AND (bit15 IS NULL); UPDATE AllUserData SET bit16 = 0," +
                myListWorkflow_OutcomeName + " = REPLACE(" + myListWorkflow_OutcomeName + ",'" + sourceUser +
                "','" + destUser + "') WHERE tp_ListId = '{" + historyListId + "}' AND " +
                myListWorkflow_ItemName + " = " + itemId + " AND " + myListWorkflow_WorkflowInstanceName +
                " = '{" + workflowInstanceId + "}'  AND (bit16 IS NULL) AND " +
                myListWorkflow_OutcomeName + " IS NOT NULL";

            var connection = (ISOMConnectionArtifact) OperationHost.Connection.FetchConnectionArtifactForEntity(Site);
            if (connection != null)
                connection.UpdateWorkflowHistoryFlag(sqlForwfHistory);
        }

        /// <summary>
        /// Null passes through unchanged; otherwise each single quote is doubled.
        /// </summary>
        private static string escapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the due-date modification to submit. The first modification mentioning :DueDate
        /// but not :Assignee (index 0 if none) supplies the current due date and description. Then
        /// the same root is refilled with dueDateMod and the new values are read. Returns the
        /// refilled document's XML when either value differs, otherwise null.
        /// </summary>
        private String updateDueDate(SPWorkflow workflow,
                                           string dueDateMod)
        {
            string currentDueDate = null;
            string currentDueDateDescription = null;
            string newDueDate = null;
            string newDueDateDescription = null;

            var doc = new XmlDocument();
            doc.LoadXml("<my:myFields xml:lang=\"en-us\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\"></my:myFields>");
            XmlElement root = doc.DocumentElement;

            var dueDateModificationIndex = 0;
            for (var i = 0; i < workflow.Modifications.Count; i++)
            {
                if (workflow.Modifications[i].ContextData.Contains(":DueDate") && !workflow.Modifications[i].ContextData.Contains(":Assignee"))
                {
                    dueDateModificationIndex = i;
                    break;
                }
            }                       

            // The root's content is replaced wholesale, first with the target's current context
            // and later with dueDateMod. Only the latter is returned.
            root.InnerXml = workflow.Modifications[dueDateModificationIndex].ContextData;

         
            var dueDateToUse = root.GetElementsByTagName("my:DueDate");
            if (dueDateToUse.Count > 0 && (dueDateToUse[0].InnerText.Length > 0))
            {
                currentDueDate = Convert.ToDateTime(dueDateToUse[0].InnerText).ToString("yyyy/MM/dd");
            }

            var descriptionToUse = root.GetElementsByTagName("my:Description");
            if (descriptionToUse.Count > 0 && (descriptionToUse[0].InnerText.Length > 0))
            {
                currentDueDateDescription = descriptionToUse[0].InnerText;
            }

            root.InnerXml = dueDateMod;

            dueDateToUse = root.GetElementsByTagName("my:DueDate");
            if (dueDateToUse.Count > 0 && (dueDateToUse[0].InnerText.Length > 0))
            {
                newDueDate = Convert.ToDateTime(dueDateToUse[0].InnerText).ToString("yyyy/MM/dd");
            }

            descriptionToUse = root.GetElementsByTagName("my:Description");
            if (descriptionToUse.Count > 0 && (descriptionToUse[0].InnerText.Length > 0))
            {
                newDueDateDescription = descriptionToUse[0].InnerText;
            }
            // Outside WSS30, my:DurationforSerialTasks is set to whole days from now until the new
            // due date. Example: a due date at midnight nine and a half days ahead gives 9,
            // because TimeSpan.Days truncates.
            if (!string.IsNullOrEmpty(newDueDate) && WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                try
                {
                    var dateToMeassure = Convert.ToDateTime(newDueDate);
                    var timeSpan = new TimeSpan(0);
                    timeSpan = dateToMeassure.Subtract(DateTime.Now);

                    var durationDays = root.GetElementsByTagName("my:DurationforSerialTasks");
                    if (durationDays.Count > 0)
                    {
                        durationDays[0].InnerText = timeSpan.Days.ToString();
                    }
                }
                catch (FormatException) { }

            }

            // Both dates are normalised to yyyy/MM/dd, so two texts for the same day with
            // different times compare equal. Two nulls also count as unchanged.
            if ((newDueDate != currentDueDate) || (newDueDateDescription != currentDueDateDescription))
            {
                return doc.InnerXml;
            }

            return null;
        }


        /// <summary>
        /// Remaps one user or group into a pc:Person fragment for the modification XML. A group
        /// uses its target name as both display name and account id. An unresolved user falls back
        /// to RemapLoginName. The AccountType is always "User", and a lookup failure still returns
        /// a person with empty fields.
        /// </summary>
        private string getRemappedUserData(object userOrGroup, ReplicatorSiteEntity Site)
        {
            var remappedUser = string.Empty;

            var displayName = string.Empty;
            var accountID = string.Empty;

            if (userOrGroup is ReplicatorGroupEntity)
            {
                try
                {
                    
                    var groupEntity = (ReplicatorGroupEntity) userOrGroup;

                    // find the real group so we can get all of the groups info.
                    groupEntity = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(Site, groupEntity, null);

                    var group = groupEntity.GetSPGroup();
                    displayName = group.Name;
                    accountID = group.Name;
                }
                catch { }
            }
            else
            {
                try
                {
                    var userEntity = (ReplicatorUserEntity) userOrGroup;

                    // find the real user so we can get all of the users info
                    var realUser = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(Site, userEntity, null);
                    if (realUser == null)
                    {
                        UserOperations.RemapLoginName(userEntity, OperationHost.Connection);
                        displayName = userEntity.UserName;
                        accountID = userEntity.EntityName;
                    }
                    else
                    {
                        displayName = realUser.UserName;
                        accountID = realUser.EntityName;
                    }
                }
                catch { }
            }

            // The fragment declares its own pc namespace, so it parses wherever it is inserted,
            // including inside the my:myFields document from loadModifications.
            remappedUser = "<pc:Person xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\"><pc:DisplayName>" +
                           SecurityElement.Escape(displayName) + "</pc:DisplayName><pc:AccountId>" + SecurityElement.Escape(accountID) +
                           "</pc:AccountId><pc:AccountType>User</pc:AccountType></pc:Person>";


            return remappedUser;
        }

        /// <summary>
        /// Remaps one user or group for StartWorkFlow and appends the resolved SPGroup or SPUser to
        /// destinationUsers, whose update events are locked later. Groups get AccountType
        /// SharePointGroup. An unresolved entry returns an empty string and so adds no person.
        /// </summary>
        private string getRemappedUserData(object userOrGroup,
                                         ReplicatorSiteEntity Site,
                                         ArrayList destinationUsers,
                                         ArrayList userEmail)
        {
            var remappedUser = "";

            SPGroup spGroup = null;
            SPUser spUser = null;

            var displayName = string.Empty;
            var accountID = string.Empty;

            var userEmail1 = string.Empty;
            if (userOrGroup is ReplicatorGroupEntity)
            {
                try
                {
                    var groupEntity = (ReplicatorGroupEntity) userOrGroup;

                    // find the real group so we can get all of the groups info.
                    groupEntity = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(Site, groupEntity, null);

                    spGroup = groupEntity.GetSPGroup();
                    displayName = spGroup.Name;
                    accountID = spGroup.Name;
                    userEmail1 = spGroup.DistributionGroupEmail;
                    if (displayName != null &&
                        displayName.Length > 0)
                    {
                        destinationUsers.Add(spGroup);
                        // Unlike the two-argument overload, this fragment carries no xmlns:pc
                        // declaration, so the pc prefix must be resolvable where the fragment is
                        // inserted.
                        remappedUser = "<pc:Person><pc:DisplayName>" + SecurityElement.Escape(displayName) + "</pc:DisplayName><pc:AccountId>" +
                                       SecurityElement.Escape(accountID) +
                                       "</pc:AccountId><pc:AccountType>SharePointGroup</pc:AccountType></pc:Person>";
                    }

                }
                catch { }
            }
            else
            {
                try
                {
                    var userEntity = (ReplicatorUserEntity) userOrGroup;

                    // find the real user so we can get all of the users info
                    userEntity = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(Site, userEntity, null);

                    spUser = userEntity.GetSPUser();
                    displayName = spUser.Name;
                    accountID = spUser.LoginName;
                    userEmail1 = spUser.Email;
                    if (displayName != null &&
                        displayName.Length > 0)
                    {
                        destinationUsers.Add(spUser);
                        remappedUser = "<pc:Person><pc:DisplayName>" + SecurityElement.Escape(displayName) + "</pc:DisplayName><pc:AccountId>" +
                                       SecurityElement.Escape(accountID) +
                                       "</pc:AccountId><pc:AccountType>User</pc:AccountType></pc:Person>";
                    }
                }
                catch { }
            }

            return remappedUser;
        }

        /// <summary>
        /// Remaps account ids inside association XML for the target web. my:Person elements are
        /// used, or pc:Person when none exist. For each person, the first child after the first
        /// whose name contains :AccountId is resolved, first as a user and then as a group. On
        /// success that child gets the login or group name, and a DisplayName immediately before it
        /// gets the display name. Unresolved persons are left unchanged.
        /// </summary>
        protected string GetAssociationDataWithRemapedUser(string AssociationData, ReplicatorWebEntity Web)
        {
            var site = Web.ParentSite;
            var doc = new XmlDocument();
            doc.LoadXml(AssociationData);
            var root = doc.DocumentElement;

            var allNodesRoot = root.GetElementsByTagName("my:Person");
            if (allNodesRoot.Count == 0)
            {
                allNodesRoot = root.GetElementsByTagName("pc:Person");
                
            }
            for (var elIds = 0; elIds < allNodesRoot.Count; elIds++)
            {
                var el = (XmlElement) allNodesRoot[elIds];

                var displayName = string.Empty;
                var accountID = string.Empty;

                var childNodes = el.ChildNodes;
                // Starting at index 1 lets cI - 1 below always point at an existing sibling, which
                // is expected to be the DisplayName.
                for (var cI = 1; cI < childNodes.Count; cI++)
                {
                    if (childNodes[cI].Name.Contains(":AccountId"))
                    {
                        try
                        {
                            var userEntity = new ReplicatorUserEntity();
                            userEntity.EntityName = childNodes[cI].InnerText;

                            userEntity = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(site, userEntity, null);

                            var spUser = userEntity.GetSPUser();
                            displayName = spUser.Name;
                            accountID = spUser.LoginName;
                            
                        }
                        catch { }


                        // The group lookup runs only when the user lookup produced no display
                        // name. Both lookups swallow their failures.
                        try
                        {
                            if (displayName == null ||
                                displayName.Length == 0)
                            {
                                var groupEntity = new ReplicatorGroupEntity();
                                groupEntity.EntityName = childNodes[cI].InnerText;

                                // find the real group so we can get all of the groups info.
                                groupEntity = (ReplicatorGroupEntity) new GroupOperations(OperationHost).FindEntity(site, groupEntity, null);

                                var group = groupEntity.GetSPGroup();
                                displayName = group.Name;
                                accountID = group.Name;
                            }
                        }
                        catch { }

                        
                        if (displayName != null &&
                            displayName.Length > 0)
                        {
                            childNodes[cI].InnerText = accountID;
                            if (childNodes[cI - 1].Name.Contains(":DisplayName"))
                                childNodes[cI - 1].InnerText = displayName;
                        }
                        // Only the first account id of each person is processed, whether or not it
                        // resolved.
                        break;
                    }
                }
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// Shrinks ModifiedUsers to users who do not yet hold a task in the target's active
        /// instance. For each task, the first user entry whose login equals the task's assignee
        /// login is removed. Groups are never matched or removed. Each task removes at most one
        /// entry. The instance is looked up among the parent item's active workflows by InstanceId.
        /// </summary>
        private void checkParallelTaskUsers(ListItemWorkflowInstanceEntity Entity, 
                                            ReplicatorSiteEntity ParentSite, ReplicatorWebEntity ParentWeb, SPWorkflow Workflow)
        {            
            //Checking if the modified users are already exist in the workflow tasks. 
            foreach (SPWorkflowTask platformTask in ParentSite.GetSPSite().WorkflowManager.GetItemActiveWorkflows(Workflow.ParentItem)[Workflow.InstanceId].Tasks)
            {
                for (int i = 0; i < Entity.ModifiedUsers.Count; i++)
                {
                    if (Entity.ModifiedUsers[i] is ReplicatorUserEntity)
                    {
                        var userEntity = (ReplicatorUserEntity)Entity.ModifiedUsers[i];

                        userEntity = (ReplicatorUserEntity) new UserOperations(OperationHost).FindEntity(ParentSite, userEntity, null);

                        // A user missing on this site, or a task with no assignee, matches nothing.
                        if (userEntity == null || platformTask[Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo] == null)
                            continue;

                        var spUser = userEntity.GetSPUser();

                        // The AssignedTo value has the form "id;#login"; everything after the
                        // first '#' is compared to the login name.
                        if (platformTask[Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo].ToString().Substring(platformTask[Microsoft.SharePoint.SPBuiltInFieldId.AssignedTo].ToString().IndexOf("#") + 1) == spUser.LoginName)
                        {
                            Entity.ModifiedUsers.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }
    }
}
