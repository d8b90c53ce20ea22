/*
 * Maps web-level replication events to and from a flat Hashtable of named fields: web add and
 * delete, web file add and delete, and web permission add and delete. Each mapper gives the event
 * type name it answers to. Serialize reads the event's old and/or new entity and fills the table;
 * Deserialize builds fresh entities from the table and puts them back on the event. The two delete
 * mappers inherit both methods and change only the event name. The file mapper also passes file
 * contents through the replication package's bit bucket, keyed by the event ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
namespace Brabefen.Replicator.EntityMappers
{
	/// <summary>
	/// Takes a web's title and parent path from the old entity, and its template, permission flags,
	/// UI version, language, theme, groups, features and blog authorship from the new entity.
	/// </summary>
	class WebAddEntityMapper : EntityMapperBase
	{
		private const string WEB_TITLE = "_title";
		private const string WEB_HAS_UNIQUE_PERMISSIONS = "_hasUniquePermissions";
		private const string WEB_TEMPLATE = "_webTemplateTitle";
		private const string WEB_HAS_UNIQUE_ROLE_DEFINITONS = "_hasUniqueRoleDefinitions";
		private const string WEB_HAS_UNIQUE_ROLE_ASSIGNMENTS = "_hasUniqueRoleAssignments";
		private const string WEB_UI_VERSION = "_uiVersion";
		private const string WEB_UI_VERSION_CONFIGURATION = "_uiVersionConfigurationEnabled";
		private const string PARENT_RELATIVE_URL = "_ParentRelativeURL";
		private const string WEB_DESCRIPTION = "_description";
		private const string WEB_LANGUAGE = "_language";
		private const string WEB_LCID = "_lcid";
		private const string WEB_SITE_TEMPLATE_FILENAME = "_webSiteTemplateFileName";
		private const string WEB_SITE_TEMPLATE_FILENAME_LCID = "_webSiteTemplateFileNameLCID";
		private const string WEB_THEME = "_theme";
		private const string WEB_BLOG_AUTHOR = "_author";
		private const string WEB_MODIFIED_TIME = "_modifiedTime";
		private const string WEB_BLOG_MODIFIED_TIME = "_blogModifiedTime";
		private const string WEB_BLOG_MODIFIER = "_blogModifier";
		/// <summary>
		/// The key string is what the table holds; here the inherit-navigation flag is stored under
		/// "_useShared".
		/// </summary>
		private const string WEB_INHERIT_NAVIGATION = "_useShared";
		private const string WEB_FEATURES = "_features";
        private const string WEB_ASSOCIATED_GROUPS = "_associatedGroups";
        private const string WEB_ASSOCIATED_GROUPS_ADD_MISSING = "_allowGroupAdds";
        
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.WebAddEvent"; }
        }
        /// <summary>
        /// Both entities must be set, because each one is read without a null check.
        /// </summary>
        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            ReplicatorWebEntity oldEntity = (ReplicatorWebEntity)Event.OldEntity;
            ReplicatorWebEntity newEntity = (ReplicatorWebEntity)Event.NewEntity;
            
			Fields[WEB_TITLE] = oldEntity.Title;
            // A null or empty parent path becomes "/". The value is written back onto the old
            // entity itself, so the caller's entity changes as well as the table.
            if (string.IsNullOrEmpty(oldEntity.ParentRelativeUrl))
            {
                oldEntity.ParentRelativeUrl = "/";
            }
			Fields[PARENT_RELATIVE_URL] = oldEntity.ParentRelativeUrl;
            Fields[WEB_TEMPLATE] = newEntity.Template;
			Fields[WEB_SITE_TEMPLATE_FILENAME] = newEntity.SiteTemplateFileName;
			Fields[WEB_SITE_TEMPLATE_FILENAME_LCID] = newEntity.SiteTemplateFileNameLCID;
			Fields[WEB_HAS_UNIQUE_ROLE_DEFINITONS] = newEntity.HasUniguePermissionLevels;
			Fields[WEB_HAS_UNIQUE_PERMISSIONS] = newEntity.HasUniquePermissions;
			Fields[WEB_HAS_UNIQUE_ROLE_ASSIGNMENTS] = newEntity.HasUniquePermissions;
			Fields[WEB_UI_VERSION] = newEntity.UIVersion;
			Fields[WEB_UI_VERSION_CONFIGURATION] = newEntity.UIVersionConfigurationEnabled;
			Fields[WEB_LANGUAGE] = newEntity.Language;
			Fields[WEB_DESCRIPTION] = newEntity.Description;
			Fields[WEB_THEME] = newEntity.Theme;
			Fields[WEB_LCID] = newEntity.LCID;
            Fields[WEB_ASSOCIATED_GROUPS_ADD_MISSING] = newEntity.AllowAddOfMissingAssociatedGroups;
            Fields[WEB_MODIFIED_TIME] = newEntity.ModifiedTime;
            Fields[WEB_INHERIT_NAVIGATION] = newEntity.InheritNavigation;

            // Groups are copied one by one into an ArrayList, so the table holds a plain list. The
            // foreach casts each element to IGroupEntity and throws on any other type. With null
            // groups the key is left out.
            if (newEntity.AssociatedGroups != null)
            {
                ArrayList groups = new ArrayList();
                foreach (IGroupEntity group in newEntity.AssociatedGroups)
                {
                    groups.Add(group);
                }
                Fields[WEB_ASSOCIATED_GROUPS] = groups;
            }
            
            // Deserialize converts this list back into a Guid array, so every element must be a
            // Guid.
            if (newEntity.Features != null)
			{
				ArrayList features = new ArrayList(newEntity.Features);
				Fields[WEB_FEATURES] = features;
			}
			// The author and editor keys are written only when set, but the content modified time
			// is always written.
			if (newEntity.ContentAuthor != null)
			{
				Fields[WEB_BLOG_AUTHOR] = newEntity.ContentAuthor;
			}
			if (newEntity.ContentEditor != null)
			{
				Fields[WEB_BLOG_MODIFIER] = newEntity.ContentEditor;
			}
			Fields[WEB_BLOG_MODIFIED_TIME] = newEntity.ContentModifiedTime;
        }
        /// <summary>
        /// Builds a new ReplicatorWebEntity with an empty ID and does not use
        /// DeserializedEntityType. Each property is then filled from its key.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
			ReplicatorWebEntity rwe = new ReplicatorWebEntity();
			rwe.EntityId = Guid.Empty;
            rwe.Title = getField<string>(Fields, WEB_TITLE);
            rwe.ParentRelativeUrl = getField<string>(Fields, PARENT_RELATIVE_URL);
			rwe.Template = getField<string>(Fields, WEB_TEMPLATE);
			rwe.SiteTemplateFileName = getField<string>(Fields, WEB_SITE_TEMPLATE_FILENAME);
			rwe.SiteTemplateFileNameLCID = getField<uint>(Fields, WEB_SITE_TEMPLATE_FILENAME_LCID);
			rwe.HasUniquePermissions = getField<bool>(Fields, WEB_HAS_UNIQUE_PERMISSIONS);
			rwe.HasUniguePermissionLevels = getField<bool>(Fields, WEB_HAS_UNIQUE_ROLE_DEFINITONS);
			rwe.Language = getField<uint>(Fields, WEB_LANGUAGE);
			rwe.Description = getField<string>(Fields, WEB_DESCRIPTION);
			rwe.Theme = getField<string>(Fields, WEB_THEME);
			rwe.LCID = getField<uint>(Fields, WEB_LCID);
            rwe.AllowAddOfMissingAssociatedGroups = getField<bool>(Fields, WEB_ASSOCIATED_GROUPS_ADD_MISSING);
            rwe.ModifiedTime = getField<DateTime>(Fields, WEB_MODIFIED_TIME);
			rwe.InheritNavigation = getField<bool>(Fields, WEB_INHERIT_NAVIGATION);
            rwe.UIVersion = getField<int>(Fields, WEB_UI_VERSION);
            rwe.UIVersionConfigurationEnabled = getField<bool>(Fields, WEB_UI_VERSION_CONFIGURATION);
            // A stored UI version of 0 is replaced with int.MinValue. For example, 0 becomes
            // int.MinValue while 15 stays 15. HasValue is true at this point because the value was
            // just assigned.
            if (rwe.UIVersion == 0 && rwe.UIVersion.HasValue)
            {
                rwe.UIVersion = int.MinValue;
            }

            ArrayList groups = getField<ArrayList>(Fields, WEB_ASSOCIATED_GROUPS);
            if (groups != null)
            {
                List<IGroupEntity> associatedGroups = new List<IGroupEntity>();
                foreach (IGroupEntity group in groups)
                {
                    associatedGroups.Add(group);
                }
                // An empty group list leaves AssociatedGroups as the constructor set it rather
                // than assigning an empty array; features follow the same rule.
                if (associatedGroups.Count > 0)
                {
                    rwe.AssociatedGroups = associatedGroups.ToArray();
                }
            }

			ArrayList features = getField<ArrayList>(Fields, WEB_FEATURES);
			if (features != null)
			{
				if (features.Count > 0)
				{
                    // ArrayList.ToArray with the Guid type throws InvalidCastException if any
                    // element is not a Guid.
                    rwe.Features = (Guid[])features.ToArray(typeof(System.Guid));
				}
			}
			rwe.ContentAuthor = getField<ReplicatorUserEntity>(Fields, WEB_BLOG_AUTHOR);
			rwe.ContentEditor = getField<ReplicatorUserEntity>(Fields, WEB_BLOG_MODIFIER);
			rwe.ContentModifiedTime= getField<DateTime>(Fields, WEB_BLOG_MODIFIED_TIME);
			// Old and new entities are the same instance.
			Event.OldEntity = rwe;
			Event.NewEntity = rwe;
        }
	}
	/// <summary>
	/// Only the parent path crosses. Its key "_parentRelativeUrl" differs in case from the add
	/// mapper's "_ParentRelativeURL", and the Hashtable compares keys with case.
	/// </summary>
	class WebDeleteEntityMapper : EntityMapperBase
	{
		private const string PARENT_RELATIVE_URL = "_parentRelativeUrl";
		public override string EventTypeName
		{
			get { return "Lorvevex.Replicator.EventHandlers.WebDeleteEvent"; }
		}
		public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
		{
			ReplicatorWebEntity rwe = (ReplicatorWebEntity)Event.OldEntity;
            Fields[PARENT_RELATIVE_URL] = rwe.ParentRelativeUrl;
		}
		public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
		{
			ReplicatorWebEntity rwe = new ReplicatorWebEntity();
			rwe.EntityId = Guid.Empty;
			rwe.ParentRelativeUrl = getField<string>(Fields, PARENT_RELATIVE_URL);
            // Only OldEntity is replaced; NewEntity keeps whatever the event already held.
            Event.OldEntity = rwe;
        }
	}
	/// <summary>
	/// Uses WebFileEntityMapper's mapping unchanged under a different event name.
	/// </summary>
	class WebFileDeleteEntityMapper : WebFileEntityMapper
	{
		public override string EventTypeName
		{
			get { return "Lorvevex.Replicator.EventHandlers.WebFileDeleteEvent"; }
		}
	}
	/// <summary>
	/// Maps a web file's name, folder, ID, dates, ghosted flag and contents. Either entity may be
	/// null, and the keys for a missing side are then left out.
	/// </summary>
	class WebFileEntityMapper : EntityMapperBase
    {
        private const string NEW_ENTITYID = "NewEntityID";
        private const string OLD_ENTITYID = "OldEntityID";
		private const string OLD_FOLDER_PATH = "_oldFolderPath";
		private const string NEW_FOLDER_PATH = "_newFolderPath";
        private const string OLD_NAME = "_oldName";
        private const string NEW_NAME = "_newName";
		private const string GHOSTED = "_ghosted";
        private const string SOURCEPATH = "SourcePath";
        private const string FILE = "_file";
        private const string CREATED = "_fileCreatedDate";
        private const string MODIFIED = "_fileModifiedDate";
        private const string SOURCE_DATA = "_sourceData";

        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.WebFileAddEvent"; }
        }
        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            
            ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)Event.NewEntity;

            // A missing side counts as an empty name, and only in the source data string built
            // below.
            string oldName = oldEntity != null ? oldEntity.EntityName : string.Empty;
            string newName = newEntity != null ? newEntity.EntityName : string.Empty;
            
			if (oldEntity != null)
			{
                Fields[OLD_FOLDER_PATH] = oldEntity.FolderPath;
                Fields[OLD_NAME] = oldEntity.EntityName;
                Fields[OLD_ENTITYID] = oldEntity.EntityId;
            }
            if(newEntity != null)
			{
                Fields[NEW_FOLDER_PATH] = newEntity.FolderPath;
                Fields[NEW_NAME] = newEntity.EntityName;
                Fields[NEW_ENTITYID] = newEntity.EntityId;
                Fields[CREATED] = newEntity.Created;
                Fields[MODIFIED] = newEntity.Modified;
                // Customized is nullable, so !null gives null and ?? false stores false. Traces:
                // true → false, false → true, null → false. Deserialize sets Customized =
                // !ghosted, so a null Customized comes back as true.
                Fields[GHOSTED] = !newEntity.Customized ?? false;
                // An empty source path is stored as null.
                Fields[SOURCEPATH] = !string.IsNullOrEmpty(newEntity.SourcePath) ? newEntity.SourcePath : null;

                // Only the first attachment is sent. Its key, together with the event ID, fetches
                // the bytes from the bit bucket. With no attachments the file entry is null.
                if(newEntity.Attachments != null)
                {
                    byte[] bytes = Event.ReplicationPackage.BitBucket.GetItem(Event.EventID, newEntity.Attachments[0].Key);
                    Fields[FILE] = bytes;
                }
                else
                {
                    Fields[FILE] = null;
                }
            }
            // Example: old "a.aspx" and new "b.aspx" give ":a.aspx::b.aspx"; with no old entity
            // the result is ":::b.aspx".
            string sourceData = string.Format(":{0}::{1}", oldName, newName);
            Fields[SOURCE_DATA] = sourceData;
        }
        /// <summary>
        /// Both entities are always created, even when the table came from an event with only one
        /// side.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            ReplicatorListItemEntity oldEntity = new ReplicatorListItemEntity();
            ReplicatorListItemEntity newEntity = new ReplicatorListItemEntity();
			oldEntity.EntityId = getField<Guid>(Fields, OLD_ENTITYID);
			newEntity.EntityId = getField<Guid>(Fields, NEW_ENTITYID);
			oldEntity.FolderPath = getField<string>(Fields, OLD_FOLDER_PATH);
            oldEntity.EntityName = getField<string>(Fields, OLD_NAME);
            newEntity.FolderPath = getField<string>(Fields, NEW_FOLDER_PATH);
            newEntity.EntityName = getField<string>(Fields, NEW_NAME);
			newEntity.Created = getField<DateTime>(Fields, CREATED);
			newEntity.Modified = getField<DateTime>(Fields, MODIFIED);
			newEntity.Customized = !getField<bool>(Fields, GHOSTED);
            newEntity.SourcePath = getField<string>(Fields, SOURCEPATH);

            // The bit bucket key checked is the new entity's ID text followed by "0". If that key
            // is absent and file bytes were stored, they are added under key "0" and named after
            // the file. If the key is present, only an attachment record pointing at it is made.
            if (!Event.ReplicationPackage.BitBucket.Contains(Event.EventID, string.Format("{0}{1}", newEntity.EntityId.ToString(), "0")))
            {
                byte[] file = getField<byte[]>(Fields, FILE);
                if (file != null)
                {
                    IAttachmentEntity attachment = new AttachmentEntity();
                    attachment.Key = "0";
                    // The attachment array always holds exactly one element in either branch.
                    newEntity.Attachments = new AttachmentEntity[1];
                    newEntity.Attachments[0] = (AttachmentEntity)attachment;
                    Event.ReplicationPackage.BitBucket.AddItem(Event.EventID, attachment.Key, newEntity.EntityName, true, file, false, Int16.MinValue);
                }
            }
            else
            {
                IAttachmentEntity attachment = new AttachmentEntity();
                attachment.Key = string.Format("{0}{1}", newEntity.EntityId.ToString(), "0");
                newEntity.Attachments = new AttachmentEntity[1];
                newEntity.Attachments[0] = (AttachmentEntity)attachment;
            }

            Event.OldEntity = oldEntity;
            Event.NewEntity = newEntity;
        }
	}
	/// <summary>
	/// Uses WebPermissionEntityMapper's mapping unchanged under a different event name.
	/// </summary>
	class WebPermissionDeleteEntityMapper : WebPermissionEntityMapper
	{
		public override string EventTypeName
		{
			get { return "Lorvevex.Replicator.EventHandlers.WebPermissionDelete"; }
		}
	}
	/// <summary>
	/// Stores permission entities in the table as whole objects rather than field by field.
	/// </summary>
	class WebPermissionEntityMapper : EntityMapperBase
	{
		private const string UNIQUE_PERMISSIONS = "_uniquePermissions";
		private const string OLD_PERMISSION = "OLD_ENTITY";
		private const string NEW_PERMISSION = "NEW_ENTITY";
		private const string ROLE_ASSIGNMENT = "_roleAssignment";
		public override string EventTypeName
		{
			get { return "Lorvevex.Replicator.EventHandlers.WebPermissionAdd"; }
		}
		public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
		{
			// The unique-permissions flag is always true. The role assignment takes the new
			// entity, or the old one when there is no new entity.
			Fields[UNIQUE_PERMISSIONS] = true;
			Fields[OLD_PERMISSION] = Event.OldEntity;
			Fields[NEW_PERMISSION] = Event.NewEntity;
			if (Event.NewEntity == null) Fields[ROLE_ASSIGNMENT] = Event.OldEntity;
			else Fields[ROLE_ASSIGNMENT] = Event.NewEntity;
		}
		public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
		{
			// A missing key gives null from the Hashtable, and the cast keeps it null. An object
			// that is not an IPermissionEntity throws InvalidCastException.
			Event.OldEntity = (IPermissionEntity)Fields[OLD_PERMISSION];
			Event.NewEntity = (IPermissionEntity)Fields[NEW_PERMISSION];
			// With no old entity, both sides are replaced by blank permission entities, and any
			// new entity just read is discarded. The old one gets a placeholder name, so later
			// steps always receive two objects.
			if (Event.OldEntity == null)
			{
				Event.OldEntity = new ReplicatorPermissionEntity();
				Event.OldEntity.EntityName = "Unsupported legacy Replicator object";
				Event.NewEntity = new ReplicatorPermissionEntity();
			}
		}

    }
}
