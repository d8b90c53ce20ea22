/*
 * Maps SharePoint workflow associations to and from replicator entities, and leaves creation,
 * lookup and update to derived classes. FillEntity copies an association's settings into the
 * entity. Through GetUsers, it also turns the person entries in the association XML into group and
 * user entities. GetAssociationDataWithRemapedUser runs the other way: it rewrites those entries
 * with accounts resolved on the target site, and ClearReplicatorAlertFlag resets the alert marker
 * in the same XML. GetList, AddList and GetBaseTemplate supply the task list, history list and
 * template an association needs, creating missing lists, while LockEntity and DeleteEntity lock
 * related lists and forms and remove associations.
 */
namespace Brabefen.EntityOperations.SOM
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Xml;
    using Microsoft.SharePoint.Administration;
    using System.Web.Services;
    using System.Xml.Serialization;
    using System.DirectoryServices;
    using Brabefen.Entities;
    using Brabefen.EntityOperations.SOM.LookAndFeel;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WebPartPages;
    using System.Collections;
    using Brabefen.Replicator.Entities;
    using Brabefen.Replicator.Utilities;
    using GeneralSettings = Lorvevex.Replicator.Utilities.GeneralSettings;

    /// <summary>	
    /// Workflow Association Entity Operations.	
    /// </summary>	
    public abstract class WorkflowAssociationOperations : OperationBase
    {
        #region Constructors.

        #endregion

        #region IEntityOperations Members.

        /// <summary>	
        /// Updates the specified entity.	
        /// </summary>	
        /// <param name="OldEntity">Source entity.</param>	
        /// <param name="NewEntity">The entity.</param>	
        /// <param name="TargetEntity">Target entity.</param>	
        /// <param name="IsNew">The entity is new.</param>	
        /// <returns>Updated entity.</returns>	
        public abstract override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew);

        /// <summary>	
        /// Creates an entity.	
        /// </summary>	
        /// <param name="OldEntity">The source entity.</param>	
        /// <param name="NewEntity">The entity to be created.</param>	
        /// <param name="ParentEntity">Parent container.</param>	
        /// <returns>Created entity.</returns>
        public abstract override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity);

        /// <summary>	
        /// Finds an entity.	
        /// </summary>	
        /// <param name="ParentEntity">The parent entity.</param>	
        /// <param name="OldEntity">The source entity.</param>	
        /// <param name="NewEntity">The entity to be found.</param>	
        /// <returns>Found entity.</returns>	
        public abstract override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity);

        #endregion

        #region OperationBase Members.

        /// <summary>	
        /// Populate entity instance with backing object server side operations.	
        /// </summary>	
        /// <param name="Entity">Entity to be filled.</param>	
        /// <param name="FillLevel">Entity fill level.</param>	
        /// <param name="EntityCustomFillLevelFlag">Custom fill level.</param>	
        /// <param name="AdditionalData">Additional data.</param>	
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // Casts without checking, so Entity must be a WorkflowAssociationEntity whose
            // PlatformEntity holds the SPWorkflowAssociation being read. A null platform object
            // leaves the entity untouched.
            WorkflowAssociationEntity associationEntity = (WorkflowAssociationEntity)Entity;
            SPWorkflowAssociation spAssociation = (SPWorkflowAssociation)associationEntity.PlatformEntity;
            if (spAssociation != null)
            {
                // BaseTemplate can be null, so the template name is copied only when a template is
                // present; otherwise the entity keeps its earlier value.
                if (spAssociation.BaseTemplate != null)
                {
                    associationEntity.BaseTemplateName = spAssociation.BaseTemplate.Name;
                }

                associationEntity.EntityName = spAssociation.Name;
                associationEntity.EntityId = spAssociation.Id;
                associationEntity.TaskListTitle = spAssociation.TaskListTitle;
                associationEntity.HistoryListTitle = spAssociation.HistoryListTitle;
                associationEntity.AllowManual = spAssociation.AllowManual;
                associationEntity.AutoStartCreate = spAssociation.AutoStartCreate;
                associationEntity.AutoStartChange = spAssociation.AutoStartChange;
                // The raw association XML is kept as it is; the user list and alert flag below are
                // derived from it as extra fields.
                associationEntity.AssociationData = spAssociation.AssociationData;
                associationEntity.IsDeclarative = spAssociation.IsDeclarative;
                // Users, User1 and User2 are filled only when there is association XML to parse.
                // With null or empty data, they keep whatever values the entity already had.
                if (!string.IsNullOrEmpty(spAssociation.AssociationData))
                {
                    GetUsers(associationEntity, spAssociation);
                }
                // Enabled is copied after GetUsers, so malformed association XML throws from
                // LoadXml and stops the fill before Enabled, ContentTypePushDown and AlertFlag are
                // set.
                associationEntity.Enabled = spAssociation.Enabled;
                // ContentTypePushDown is read by property name through the version helper. On a
                // WSS 3.0 farm this step is skipped and the entity keeps its default.
                if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                {
                    associationEntity.ContentTypePushDown = WSSVersionHelper.GetPropertyValue<bool>(spAssociation, "ContentTypePushDown");
                }

                // A cheap substring test guards the XML parse. Only the first ReplicatorAlertFlag
                // element is read, and XmlConvert.ToBoolean accepts only true, false, 1 or 0,
                // throwing on any other text.
                if (spAssociation.AssociationData != null && spAssociation.AssociationData.Contains("ReplicatorAlertFlag"))
                {
                    XmlDocument xRoot = new XmlDocument();
                    xRoot.LoadXml(spAssociation.AssociationData);
                    XmlNodeList RepAlertFlag = xRoot.GetElementsByTagName("ReplicatorAlertFlag");
                    associationEntity.AlertFlag = XmlConvert.ToBoolean(RepAlertFlag[0].InnerText);
                }
            }
        }

        /// <summary>
        /// Builds the association's user list from the person entries in the association XML. For
        /// each person node it takes a child whose name contains :AccountId and has text, then
        /// looks up that text as a group of the parent web. When the group lookup throws, it treats
        /// the text as a user and prefers the user found on the parent site. It also resolves the
        /// two custom assignee fields into User1 and User2.
        /// </summary>
        private void GetUsers(WorkflowAssociationEntity associationEntity, SPWorkflowAssociation spAssociation)
        {
            string associationData = spAssociation.AssociationData;
            XmlDocument xRoot = new XmlDocument();
            xRoot.LoadXml(associationData);

            XmlElement associationDataElement = xRoot.DocumentElement;
            // The association's parent entity must be a ReplicatorWebEntity; users and groups are
            // resolved against that web's parent site.
            ReplicatorSiteEntity parentSite = ((ReplicatorWebEntity)associationEntity.ParentEntity).ParentSite;

            // Person entries may use either the my: or the pc: prefix. The pc: form is searched
            // only when no my:Person element exists, so one document is never read under both
            // prefixes.
            XmlNodeList reviewersNodes = associationDataElement.GetElementsByTagName("my:Person");
            if (reviewersNodes.Count == 0)
            {
                reviewersNodes = associationDataElement.GetElementsByTagName("pc:Person");
            }
            

            List<IEntity> workflowUsers = new List<IEntity>();
            if (reviewersNodes != null)
            {
                for (int i = 0; i < reviewersNodes.Count; i++)
                {
                    XmlNodeList childNodes = reviewersNodes[i].ChildNodes;
                    // Scanning starts at the second child of each person node, so the first child
                    // is never examined for an account id.
                    for (int j = 1; j < childNodes.Count; j++)
                    {
                        if (childNodes[j].Name.Contains(":AccountId") && childNodes[j].InnerText != "")
                        {
                            try
                            {
                                // The group collection indexer throws when no group has that name,
                                // and the catch below relies on that to fall back to a user
                                // lookup.
                                SPGroup spGroups = spAssociation.ParentWeb.Groups[childNodes[j].InnerText.Trim()];
                                ReplicatorGroupEntity groupEntity = new ReplicatorGroupEntity();
                                groupEntity.SetSPGroup(parentSite, spGroups);
                                workflowUsers.Add(groupEntity);
                            }
                            catch
                            {
                                ReplicatorUserEntity UserEntity = new ReplicatorUserEntity();
                                UserEntity.EntityName = childNodes[j].InnerText.Trim();
                                // If the site has no matching user, the unresolved entity carrying
                                // just the trimmed account name is added instead, so a matched
                                // account child always yields one list entry.
                                ReplicatorUserEntity FindEntity = (ReplicatorUserEntity)(new UserOperations(OperationHost)).FindEntity(parentSite, UserEntity, null);
                                if (FindEntity != null)
                                {
                                    workflowUsers.Add(FindEntity);
                                }
                                else
                                {
                                    workflowUsers.Add(UserEntity);
                                }
                            }
                            // Stops at the first matching account child, so each person node
                            // contributes at most one user or group.
                            break;
                        }
                    }
                }
            }

            // Replaces any earlier Users array. If no person nodes match, the result is an empty
            // array rather than null, which the remapping code relies on when it reads
            // Users.Length.
            associationEntity.Users = workflowUsers.ToArray();

            // Only the first CustomAssignedTo element is read, and only when its trimmed text is
            // non-empty. The FindEntity result is stored even when it is null, so an unmatched
            // assignee clears User1.
            XmlNodeList CustomAssignedToNodes = associationDataElement.GetElementsByTagName("my:CustomAssignedTo");
            if (CustomAssignedToNodes.Count > 0 && CustomAssignedToNodes[0].InnerText.Trim().Length > 0)
            {
                ReplicatorUserEntity replicatorUserEntity = new ReplicatorUserEntity();
                replicatorUserEntity.EntityName = CustomAssignedToNodes[0].InnerText.Trim();
                replicatorUserEntity = (ReplicatorUserEntity)new UserOperations(OperationHost).FindEntity(parentSite, replicatorUserEntity, null);
                associationEntity.User1 = replicatorUserEntity;
            }

            // The second custom assignee is handled the same way and fills User2.
            XmlNodeList CustomAssignedToNodes2 = associationDataElement.GetElementsByTagName("my:CustomAssignedTo2");
            if (CustomAssignedToNodes2.Count > 0 && CustomAssignedToNodes2[0].InnerText.Trim().Length > 0)
            {
                ReplicatorUserEntity replicatorUserEntity = new ReplicatorUserEntity();
                replicatorUserEntity.EntityName = CustomAssignedToNodes2[0].InnerText.Trim();
                replicatorUserEntity = (ReplicatorUserEntity)new UserOperations(OperationHost).FindEntity(parentSite, replicatorUserEntity, null);
                associationEntity.User2 = replicatorUserEntity;
            }
        }

        /// <summary>
        /// Looks up the workflow template by name in the parent web of the list, matching names in
        /// the current thread culture.
        /// </summary>
        protected SPWorkflowTemplate GetBaseTemplate(ReplicatorListEntity parentList, string baseTemplateName)
        {
            return parentList.GetSPList().ParentWeb.WorkflowTemplates.GetTemplateByName(baseTemplateName, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns the list with the given title in the web, creating it from listType with
        /// listDescription when it does not exist. A null or empty title returns null without
        /// touching the web, so callers must allow for a null list.
        /// </summary>
        protected SPList GetList(ReplicatorWebEntity ParentWeb, string listTitle, SPListTemplateType listType, string listDescription)
        {
            SPList newlist = null;
            if (string.IsNullOrEmpty(listTitle))
                return newlist;

            // Looking up a missing title throws, so the exception is swallowed and treated as not
            // found, which leads to creation below.
            try
            {
                newlist = ParentWeb.GetSPWeb().Lists[listTitle];
            }
            catch
            {
            }

            if (newlist == null)
                newlist = AddList(ParentWeb.GetSPWeb(), listTitle, listDescription, listType);

            return newlist;
        }

        /// <summary>
        /// Creates a list from the first web template whose type equals listTemplate and returns
        /// the new list. History lists are hidden after creation, and the extra Update call is what
        /// persists that change.
        /// </summary>
        protected SPList AddList(SPWeb parentWeb, string title, string description, SPListTemplateType listTemplate)
        {
            SPListTemplate tmplt = null;
            foreach (SPListTemplate tTemplate in parentWeb.ListTemplates)
            {
                if (tTemplate.Type == listTemplate)
                {
                    tmplt = tTemplate;
                    break;
                }
            }

            Guid listId = parentWeb.Lists.Add(title, description, tmplt);
            // The list is re-read by the id that Add returns, so the caller gets the list object
            // from the web's collection.
            SPList list = parentWeb.Lists[listId];
            if (listTemplate == SPListTemplateType.WorkflowHistory)
            {
                list.Hidden = true;
                list.Update();
            }

            return list;
        }

        /// <summary>	
        /// Cascades the entity.	
        /// </summary>	
        /// <param name="EventId">Also known as Operation Id.  Here one can look at this value to see whether the operation is a Copy, Move or Migrate.</param>	
        /// <param name="OldEntity">Entity being cascaded.</param>	
        /// <param name="NewEntity">Updated entity.</param>	
        /// <param name="TargetEntity">New Entity.</param>	
        /// <param name="ForceAdd">Whether to Overwrite.</param>	
        /// <param name="QueueSetName">Queue Set name</param>	
        /// <param name="ClassificationId">Classification ID</param>	
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
        }

        /// <summary>	
        /// Locks the entity.	
        /// </summary>	
        /// <param name="EventId">Also known as Operation Id.  Here one can look at this value to see whether the operation is a Copy, Move or Migrate.</param>	
        /// <param name="ParentEntity">Parent container.</param>	
        /// <param name="OldEntity">Entity being cascaded.</param>	
        /// <param name="NewEntity">Updated entity.</param>	
        /// <param name="TargetEntity">New Entity.</param>	
        /// <param name="IgnoreEvent">Whether to ignore event.</param>	
        /// <param name="ForceAdded">Whether entity was force added.</param>	
        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            // NewEntity is read as the association, and ParentEntity must be a
            // ReplicatorWebEntity; the history and task lists are looked up by title in that web.
            WorkflowAssociationEntity associationEntity = (WorkflowAssociationEntity)NewEntity;
            ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)ParentEntity;

            // Locks the views of the history list. If the list is missing or locking fails, the
            // exception is swallowed so the task list and form locks still run.
            if (associationEntity != null && !string.IsNullOrEmpty(associationEntity.HistoryListTitle))
            {
                try
                {
                    ReplicatorListEntity historyTListEntity = new ReplicatorListEntity();
                    historyTListEntity.SetSPList(parentWeb, parentWeb.GetSPWeb().Lists[associationEntity.HistoryListTitle]);
                    ViewOperations.LockViews(OperationHost, parentWeb, historyTListEntity, true, true, false);
                }
                catch
                {
                }
            }

            // The task list gets the same view locking, whether or not the history list step
            // succeeded.
            if (associationEntity != null && !string.IsNullOrEmpty(associationEntity.TaskListTitle))
            {
                try
                {
                    ReplicatorListEntity tasksTListEntity = new ReplicatorListEntity();
                    tasksTListEntity.SetSPList(parentWeb, parentWeb.GetSPWeb().Lists[associationEntity.TaskListTitle]);
                    ViewOperations.LockViews(OperationHost, parentWeb, tasksTListEntity, true, true, false);
                }
                catch
                {
                }
            }

            // The three list form pages of the parent web are locked as file add events on every
            // call, even when associationEntity is null or neither list title is set.
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, parentWeb.EntityId, "DispForm.aspx", true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, parentWeb.EntityId, "EditForm.aspx", true, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebFileEvents.WebFileAdd, parentWeb.EntityId, "NewForm.aspx", true, ForceAdded);
        }

        /// <summary>	
        /// Checks for confliuct between entities.	
        /// </summary>	
        /// <param name="EventId">The event id.</param>	
        /// <param name="OldEntity">Source entity.</param>	
        /// <param name="NewEntity">Updated entity.</param>	
        /// <param name="ParentEntity">Parent container.</param>	
        /// <param name="Entity">Entity to be matched.</param>	
        /// <returns>Whether entities conflict.</returns>	
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // Associations are never reported as conflicting, whatever entities are passed.
            return false;
        }
        /// <summary>
        /// Returns the association XML with the first ReplicatorAlertFlag element set to false when
        /// the entity's AlertFlag is set. Otherwise the XML comes back only reserialised. The
        /// entity itself is not modified.
        /// </summary>
        protected string ClearReplicatorAlertFlag(WorkflowAssociationEntity newEntity)
        {
            XmlDocument xRoot = new XmlDocument();
            xRoot.LoadXml(newEntity.AssociationData);
            XmlNodeList RepAlertFlag = xRoot.GetElementsByTagName("ReplicatorAlertFlag");
            if (newEntity.AlertFlag && RepAlertFlag != null)
            {
                RepAlertFlag[0].InnerText = "false";
            }
            return xRoot.InnerXml;
        }
        /// <summary>
        /// Rewrites the association XML so its people refer to accounts on the target site. Users
        /// are consumed in order through a shared counter: reviewer-style nodes take one entry per
        /// existing person child, and the remainder goes to the CC node. For example, with three
        /// Users and one reviewer node holding two person children, Users[0] and Users[1] replace
        /// those children and Users[2] becomes the CC entry. The custom assignee fields are
        /// remapped separately.
        /// </summary>
        protected string GetAssociationDataWithRemapedUser(WorkflowAssociationEntity newEntity, ReplicatorWebEntity web)
        {
            ReplicatorSiteEntity parentSite = web.ParentSite;
            XmlDocument xRoot = new XmlDocument();
            xRoot.LoadXml(newEntity.AssociationData);

            XmlElement associationDataElement = xRoot.DocumentElement;

            // Reviewer-style nodes come from the first tag name that exists, tried in the order
            // my:Reviewers, then d:Assignee, then my:Recipient_Emails. Once one name matches, the
            // later names are not searched.
            XmlNodeList reviewersNodes = associationDataElement.GetElementsByTagName("my:Reviewers");
            if (reviewersNodes.Count == 0)
            {
                reviewersNodes = associationDataElement.GetElementsByTagName("d:Assignee");
                if (reviewersNodes.Count == 0)
                {
                    reviewersNodes = associationDataElement.GetElementsByTagName("my:Recipient_Emails");
                }
            }

            // count indexes newEntity.Users across all reviewer nodes and is carried into the CC
            // loop, so each user is written at most once.
            int count = 0;
            
            if (reviewersNodes != null)
            {
                for (int i = 0; i < reviewersNodes.Count; i++)
                {
                    XmlNodeList childNodes = reviewersNodes[i].ChildNodes;
                    string personsNode = string.Empty;
                    
                    // With an empty Users array no person is written, and the assignment below
                    // then empties every reviewer node.
                    if (newEntity.Users.Length > 0)
                    {
                        for (int j = 0; j < childNodes.Count; j++)
                        {
                            // Each person child consumes the next user by position, not by name.
                            // Person children beyond the number of users are not rebuilt and so
                            // are dropped.
                            if (childNodes[j].Name.Contains(":Person") && count < newEntity.Users.Length)
                            {
                                string userName = string.Empty;
                                string usertEntityName = string.Empty;
                                string accountType = string.Empty;
                                // Groups are written under the name found on the target site. An
                                // unmatched group leaves the name empty, so its slot is consumed
                                // but nothing is written.
                                if (newEntity.Users[count] is ReplicatorGroupEntity)
                                {
                                    ReplicatorGroupEntity groupEntity = new ReplicatorGroupEntity();
                                    ReplicatorGroupEntity MappedGroupEntity = (ReplicatorGroupEntity)(new GroupOperations(OperationHost)).FindEntity(parentSite, (ReplicatorGroupEntity)newEntity.Users[count], null);
                                    if (MappedGroupEntity != null)
                                    {
                                        userName = MappedGroupEntity.EntityName;
                                        usertEntityName = MappedGroupEntity.EntityName;
                                        accountType = "SharePointGroup";
                                    }

                                }
                                else
                                {
                                    ReplicatorUserEntity UserEntity = (ReplicatorUserEntity)(newEntity.Users[count]);
                                    try
                                    {
                                        ReplicatorUserEntity MappedUserEntity = (ReplicatorUserEntity)(new UserOperations(OperationHost)).FindEntity(parentSite, UserEntity, null);
                                        // An unmatched user has its login name remapped through
                                        // the connection and is written with that name. Any
                                        // exception in this block leaves the names empty, so the
                                        // slot is skipped.
                                        if (MappedUserEntity == null)
                                        {
                                            UserOperations.RemapLoginName(UserEntity, OperationHost.Connection);
                                            userName = UserEntity.UserName;
                                            usertEntityName = UserEntity.EntityName;
                                        }
                                        else
                                        {
                                            userName = MappedUserEntity.UserName;
                                            usertEntityName = MappedUserEntity.EntityName;
                                        }
                                        accountType = "User";

                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                if (!string.IsNullOrEmpty(usertEntityName))
                                {
                                    // The element prefix depends on the whole document: any
                                    // my:Reviewers tag in it selects my: elements, and otherwise
                                    // pc: elements are produced. Names are escaped for XML, while
                                    // accountType is one of two fixed literals.
                                    if (associationDataElement.InnerXml.Contains("my:Reviewers"))
                                    {
                                        personsNode = personsNode + "<my:Person><my:DisplayName>" + System.Security.SecurityElement.Escape(userName) + "</my:DisplayName><my:AccountId>" + System.Security.SecurityElement.Escape(usertEntityName) + "</my:AccountId><my:AccountType>" + accountType + "</my:AccountType></my:Person>";
                                    }
                                    else
                                    {
                                        personsNode = personsNode + "<pc:Person><pc:DisplayName>" + System.Security.SecurityElement.Escape(userName) + "</pc:DisplayName><pc:AccountId>" + System.Security.SecurityElement.Escape(usertEntityName) + "</pc:AccountId><pc:AccountType>" + accountType + "</pc:AccountType></pc:Person>";
                                    }

                                }
                                // count advances even when nothing was written, which keeps later
                                // users aligned with later person slots.
                                count++;
                            }
                        }
                    }
                    // The built string replaces the node's previous children wholesale, so persons
                    // without a resolved account disappear.
                    reviewersNodes[i].InnerXml = personsNode;
                }
            }

            // The CC node is found under the my: or the d: prefix, and only its first occurrence
            // is rewritten.
            XmlNodeList ccNodes = associationDataElement.GetElementsByTagName("my:CC");
            if (ccNodes.Count == 0)
            {
                ccNodes = associationDataElement.GetElementsByTagName("d:CC");
            }
            if (ccNodes.Count > 0)
            {
                string personsNode = string.Empty;

                // Starts from the first user not placed as a reviewer. If every user was already
                // consumed, the loop body never runs.
                for (int i = count; i < newEntity.Users.Length; i++)
                {
                    string userName = string.Empty;
                    string usertEntityName = string.Empty;
                    string accountType = string.Empty;
                    if (newEntity.Users[i] is ReplicatorGroupEntity)
                    {
                        ReplicatorGroupEntity ggroupEntity = (ReplicatorGroupEntity)(newEntity.Users[i]);
                        ReplicatorGroupEntity MappedGroupEntity = (ReplicatorGroupEntity)(new GroupOperations(OperationHost)).FindEntity(parentSite, ggroupEntity, null);
                        if (MappedGroupEntity != null)
                        {
                            userName = MappedGroupEntity.EntityName;
                            usertEntityName = MappedGroupEntity.EntityName;
                            accountType = "SharePointGroup";
                        }

                    }
                    else
                    {
                        ReplicatorUserEntity uuser = (ReplicatorUserEntity)(newEntity.Users[i]);
                        // Unlike the reviewer loop, no exception handling surrounds this lookup,
                        // so a failure here propagates to the caller.
                        ReplicatorUserEntity MappedUserEntity = (ReplicatorUserEntity)(new UserOperations(OperationHost)).FindEntity(parentSite, uuser, null);

                        if (MappedUserEntity == null)
                        {
                            UserOperations.RemapLoginName(uuser, OperationHost.Connection);
                            userName = uuser.UserName;
                            usertEntityName = uuser.EntityName;
                        }
                        else
                        {
                            userName = MappedUserEntity.UserName;
                            usertEntityName = MappedUserEntity.EntityName;
                        }
                        accountType = "User";

                    }
                    if (!string.IsNullOrEmpty(usertEntityName))
                    {
                        if (associationDataElement.InnerXml.Contains("my:Reviewers"))
                        {
                            personsNode = personsNode + "<my:Person><my:DisplayName>" + System.Security.SecurityElement.Escape(userName) + "</my:DisplayName><my:AccountId>" + System.Security.SecurityElement.Escape(usertEntityName) + "</my:AccountId><my:AccountType>" + accountType + "</my:AccountType></my:Person>";
                        }
                        else
                        {
                            personsNode = personsNode + "<pc:Person><pc:DisplayName>" + System.Security.SecurityElement.Escape(userName) + "</pc:DisplayName><pc:AccountId>" + System.Security.SecurityElement.Escape(usertEntityName) + "</pc:AccountId><pc:AccountType>" + accountType + "</pc:AccountType></pc:Person>";
                        }
                    }
                }
                // An empty result leaves the existing CC content as it was, unlike reviewer nodes,
                // which are always overwritten.
                if (personsNode.Length > 0)
                {
                    ccNodes[0].InnerXml = personsNode;
                }

            }

            // Only the first CustomAssignedTo element is set, and only when User1 exists. The
            // account name found on the target site is used first; otherwise User1's login name is
            // remapped through the connection and its EntityName is written.
            XmlNodeList CustomAssignedToNodes = associationDataElement.GetElementsByTagName("my:CustomAssignedTo");
            // Still, allow to the changes because it is possible to make a spworkflow without users.
            if (CustomAssignedToNodes.Count > 0 && newEntity.User1 != null)
            {
                ReplicatorUserEntity mappedUserEntity = (ReplicatorUserEntity)(new UserOperations(OperationHost)).FindEntity(parentSite, newEntity.User1, null);
                if (mappedUserEntity != null)
                {
                    CustomAssignedToNodes[0].InnerText = mappedUserEntity.EntityName;
                }
                else
                {
                    UserOperations.RemapLoginName(newEntity.User1, OperationHost.Connection);
                    CustomAssignedToNodes[0].InnerText = newEntity.User1.EntityName;
                }
            }

            // User2 fills the first CustomAssignedTo2 element by the same rule as User1.
            XmlNodeList CustomAssignedToNodes2 = associationDataElement.GetElementsByTagName("my:CustomAssignedTo2");
            if (CustomAssignedToNodes2.Count > 0 && newEntity.User2 != null)
            {
                ReplicatorUserEntity mappedUserEntity = (ReplicatorUserEntity)(new UserOperations(OperationHost)).FindEntity(parentSite, newEntity.User2, null);
                if (mappedUserEntity != null)
                {
                    CustomAssignedToNodes2[0].InnerText = mappedUserEntity.EntityName;
                }
                else
                {
                    UserOperations.RemapLoginName(newEntity.User2, OperationHost.Connection);
                    CustomAssignedToNodes2[0].InnerText = newEntity.User2.EntityName;
                }
            }
            // Returns the edited document serialised as a string; newEntity.AssociationData itself
            // is left unchanged.
            return xRoot.InnerXml;
        }
        /// <summary>	
        /// Deletes the old entity.	
        /// </summary>	
        /// <param name="OldEntity">Entity being cascaded.</param>	
        /// <param name="TargetEntity">New Entity.</param>	
        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            WorkflowAssociationEntity assocEntity = (WorkflowAssociationEntity)OldEntity;
            WorkflowAssociationEntity workflowAssociationEntity = (WorkflowAssociationEntity)TargetEntity;
            // The association to remove comes from TargetEntity's PlatformEntity, which must hold
            // an SPWorkflowAssociation.
            SPWorkflowAssociation spAssociation = (SPWorkflowAssociation)workflowAssociationEntity.PlatformEntity;

            // A non-null ParentList marks a list association, which is removed through its list.
            // Otherwise the association is removed through the workflow helper on the parent web.
            if (spAssociation.ParentList != null)
            {
                spAssociation.ParentList.RemoveWorkflowAssociation(spAssociation);
                try
                {
                    // An external workflow assembly is loaded by its full strong name, and its
                    // static inventory cleanup is invoked by reflection. It receives the web, the
                    // site, web and list ids, and the association's base id. If that assembly is
                    // absent, the load throws and the error is only traced, so the SharePoint
                    // removal above still stands.
                    Assembly nintex = Assembly.Load("Nintex.Workflow, Version=1.0.0.0, Culture=neutral, PublicKeyToken=913f6bae0ca5ae12");
                    Type type = nintex.GetType("Nintex.Workflow.WorkflowInventory");
                    MethodInfo method = type.GetMethod("DeleteWorkflow");
                    if (method != null)
                        method.Invoke(null, new object[] { spAssociation.ParentWeb, spAssociation.ParentWeb.Site.ID, spAssociation.ParentWeb.ID, spAssociation.ParentList.ID, spAssociation.BaseId });
                }
                catch (Exception ex)
                {
                    // Failures are written only when error tracing is enabled; otherwise they are
                    // dropped silently.
                    if (GeneralSettings.TraceError)
                    {
                        GeneralSettings.TraceExecution("WorkflowAssociationOperations", "Delete workflow association" + ex.Message);
                    }
                }
            }
            else
            {
                // Associations without a parent list are removed through the helper, which is
                // given the parent web and the association.
                WorkFlowHelper.GetHelper().DeleteWorkflowAssociation(spAssociation.ParentWeb, spAssociation);
                try
                {
                    // The same reflective cleanup runs for the site-scoped variant. It passes the
                    // association Id with a fixed scope string and an empty guid instead of a list
                    // id.
                    Assembly nintex = Assembly.Load("Nintex.Workflow, Version=1.0.0.0, Culture=neutral, PublicKeyToken=913f6bae0ca5ae12");
                    Type type = nintex.GetType("Nintex.Workflow.WorkflowInventory");
                    MethodInfo method = type.GetMethod("DeleteWorkflowFromSite");
                    if (method != null)
                        method.Invoke(null, new object[] { spAssociation.ParentWeb.Site.ID, spAssociation.ParentWeb.ID, spAssociation.Id, "Site", Guid.Empty });
                }
                catch (Exception ex)
                {
                    // As in the list branch, a failed cleanup is only traced when error tracing is
                    // on and never stops the deletion.
                    if (GeneralSettings.TraceError)
                    {
                        GeneralSettings.TraceExecution("WorkflowAssociationOperations", "Delete workflow association" + ex.Message);
                    }
                }
            }
        }

        #endregion
    }
}
