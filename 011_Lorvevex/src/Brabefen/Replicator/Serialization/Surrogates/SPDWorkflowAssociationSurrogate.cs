/*
 * Writes and reads the SPD-specific part of a workflow association pair on top of the shared
 * fields handled by WorkflowAssociationPairSurrogate. GetObjectData picks the target type name
 * from whether the new entity has a list title. It lets the base write the prefixed common fields,
 * then adds the SPD fields from the new entity only. SetObjectData places SPD entities in the pair
 * before calling the base, so the base keeps them and the later casts hold. It then fills the new
 * entity's SPD fields and copies the list title onto the old entity.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Brabefen.Replicator;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class SPDWorkflowAssociationSurrogate : WorkflowAssociationPairSurrogate
	{
		private const string ASPXCONTENT = "_aspxContent";

		private const string CONFIGCONTENT = "_configContent";

		private const string XOMLCONTENT = "_xomlContent";

		private const string RULESCONTENT = "_rulesContent";

		private const string LISTGUIDS = "_listGuids";

		private const string FILEATTACHMENTS = "_fileAttachments";

		private const string FULLNAME = "_fullName";

		private const string CREATEDDATE = "_createdDate";

		private const string NOCODEWFLISTNAME = "_noCodeWfListName";

		private const string FOLDERNAME = "_folderName";

		private const string NINTEX = "nintex";

		private const string FILENAME = "_fileName";

		private const string FILES = "_files";

		private const string CONTENTTYPES = "_contentTypes";

		private const string XOMLUIVERSIONLABELSRC = "_xomlUIVerionLabelSrc";

		private const string RULESUIVERSIONLABELSRC = "_rulesUIVerionLabelSrc";

		private const string XSNFILES = "xsnFiles";

		private const string BASEID = "_baseId";

		private const string DESCRIPTION = "description";

		private const string DELETEFOLDER = "_deleteFolder";

		private const string FOLDERWITHFILENAME = "_folderWithFileName";

		private const string LISTTITLE = "_listTitle";
        
		public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			WorkflowAssociationEntityPair workflowAssociationEntityPair = (WorkflowAssociationEntityPair)obj;
			SPDWorkflowAssociationEntity newWorkflowAssociationEntity = (SPDWorkflowAssociationEntity)workflowAssociationEntityPair.NewWorkflowAssociationEntity;
			
            // A non-empty list title selects the list-level type name, and null or empty selects
            // the web-level one. For example, ListTitle "Tasks" gives SPDWorkflowAssociation,
            // while "" gives SPDWebWorkflowAssociation.
            if (!string.IsNullOrEmpty(newWorkflowAssociationEntity.ListTitle))
			{
				info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SPDWorkflowAssociation";
			}
			else
			{
				info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SPDWebWorkflowAssociation";
			}

			info.AssemblyName = "Lorvevex.Replicator";
			// The base writes its keys with the WorkflowAssociation+ prefix. The keys added below
			// have none, so _taskListTitle and _enabled sit beside their prefixed copies without a
			// duplicate-name error.
			base.GetObjectData(obj, info, context);
			info.AddValue("_aspxContent", newWorkflowAssociationEntity.AspxContent);
			info.AddValue("_configContent", newWorkflowAssociationEntity.ConfigContent);
			info.AddValue("_xomlContent", newWorkflowAssociationEntity.XomlContent);
			info.AddValue("_listGuids", newWorkflowAssociationEntity.ListGuids);
			info.AddValue("_fullName", newWorkflowAssociationEntity.FullName);
			info.AddValue("_createdDate", newWorkflowAssociationEntity.CreatedDate);
			info.AddValue("_noCodeWfListName", newWorkflowAssociationEntity.NoCodeWfListName);
			info.AddValue("_folderName", newWorkflowAssociationEntity.FolderName);
			info.AddValue("nintex", newWorkflowAssociationEntity.Nintex);
			info.AddValue("_fileName", newWorkflowAssociationEntity.FileName);
			info.AddValue("_files", newWorkflowAssociationEntity.Files);
			info.AddValue("_contentTypes", newWorkflowAssociationEntity.ContentTypes);
			info.AddValue("_xomlUIVerionLabelSrc", newWorkflowAssociationEntity.XOMLUIVersionLabelSrc);
			info.AddValue("_rulesUIVerionLabelSrc", newWorkflowAssociationEntity.RulesUIVersionLabelSrc);
			info.AddValue("xsnFiles", newWorkflowAssociationEntity.XSNFiles);
			info.AddValue("_baseId", newWorkflowAssociationEntity.BaseID);
			info.AddValue("description", newWorkflowAssociationEntity.Description);
			info.AddValue("_deleteFolder", newWorkflowAssociationEntity.DeleteFolder);
			info.AddValue("_folderWithFileName", newWorkflowAssociationEntity.FolderWithFileName);
			info.AddValue("_listTitle", newWorkflowAssociationEntity.ListTitle);
			info.AddValue("_taskListTitle", newWorkflowAssociationEntity.TaskListTitle);
			info.AddValue("_enabled", newWorkflowAssociationEntity.Enabled);
			// Users is copied into an ArrayList before it is stored.
			ArrayList value = new ArrayList(newWorkflowAssociationEntity.Users);
			info.AddValue("_users", value);
            // update is always written as false and _fileAttachments as an empty table, whatever
            // the entity holds.
            info.AddValue("update", false);
			info.AddValue("_fileAttachments", new Hashtable());
		}

		public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			WorkflowAssociationEntityPair workflowAssociationEntityPair = (WorkflowAssociationEntityPair)obj;
			// The base creates entities only when these slots are null, so placing SPD entities
			// first keeps the casts below from failing.
			workflowAssociationEntityPair.OldWorkflowAssociationEntity = new SPDWorkflowAssociationEntity();
			workflowAssociationEntityPair.NewWorkflowAssociationEntity = new SPDWorkflowAssociationEntity();
			
            // Reads the common fields and the previous name into the two SPD entities already in
            // the pair.
            workflowAssociationEntityPair = (WorkflowAssociationEntityPair)base.SetObjectData(obj, info, context, selector);
			SPDWorkflowAssociationEntity newWorkflowAssociationEntity = (SPDWorkflowAssociationEntity)workflowAssociationEntityPair.NewWorkflowAssociationEntity;
			SPDWorkflowAssociationEntity oldWorkflowAssociationEntity = (SPDWorkflowAssociationEntity)workflowAssociationEntityPair.OldWorkflowAssociationEntity;
			// Each of these keys must be present. A missing one makes SerializationInfo throw and
			// ends deserialization of the pair.
			newWorkflowAssociationEntity.AspxContent = info.GetString("_aspxContent");
			newWorkflowAssociationEntity.ConfigContent = info.GetString("_configContent");
			newWorkflowAssociationEntity.XomlContent = info.GetString("_xomlContent");
			newWorkflowAssociationEntity.ListGuids = (Hashtable)info.GetValue("_listGuids", typeof(Hashtable));
			newWorkflowAssociationEntity.FullName = info.GetString("_fullName");
			newWorkflowAssociationEntity.CreatedDate = info.GetDateTime("_createdDate");
			newWorkflowAssociationEntity.NoCodeWfListName = info.GetString("_noCodeWfListName");
			newWorkflowAssociationEntity.FolderName = info.GetString("_folderName");
			newWorkflowAssociationEntity.Nintex = info.GetBoolean("nintex");
			newWorkflowAssociationEntity.FileName = info.GetString("_fileName");
			newWorkflowAssociationEntity.Files = (Hashtable)info.GetValue("_files", typeof(Hashtable));
			newWorkflowAssociationEntity.ContentTypes = (Hashtable)info.GetValue("_contentTypes", typeof(Hashtable));
			newWorkflowAssociationEntity.XOMLUIVersionLabelSrc = info.GetString("_xomlUIVerionLabelSrc");
			newWorkflowAssociationEntity.RulesUIVersionLabelSrc = info.GetString("_rulesUIVerionLabelSrc");
			newWorkflowAssociationEntity.XSNFiles = (Hashtable)info.GetValue("xsnFiles", typeof(Hashtable));
			newWorkflowAssociationEntity.BaseID = (Guid)info.GetValue("_baseId", typeof(Guid));
			newWorkflowAssociationEntity.Description = info.GetString("description");
			newWorkflowAssociationEntity.DeleteFolder = info.GetBoolean("_deleteFolder");
			newWorkflowAssociationEntity.FolderWithFileName = info.GetString("_folderWithFileName");
            
            // A stream without _listTitle makes GetString throw. The catch turns that into an
            // empty title, the same value GetObjectData maps to the web-level type.
            try
			{
				newWorkflowAssociationEntity.ListTitle = info.GetString("_listTitle");
			}
			catch
			{
				newWorkflowAssociationEntity.ListTitle = string.Empty;
			}

			// Only the new entity is read from the stream, so the old entity takes the same list
			// title from it.
			oldWorkflowAssociationEntity.ListTitle = newWorkflowAssociationEntity.ListTitle;
			return workflowAssociationEntityPair;
		}
	}
}
