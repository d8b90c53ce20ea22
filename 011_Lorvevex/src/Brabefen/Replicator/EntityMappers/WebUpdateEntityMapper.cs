/*
 * Moves a web update event through the field table. Serialize reads the parent URL from the old
 * web entity. From the new web entity it reads the URLs, the associated groups, the missing-group
 * flag and the permission flags, and stores each under a string key. Deserialize reads those keys
 * back into two freshly created ReplicatorWebEntity objects with empty ids. It also fills gaps: an
 * absent root-relative URL falls back to the site-relative one, and an empty group list leaves the
 * groups unset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;


using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.EntityMappers.Events;
using Brabefen.Utilities;
using Brabefen.Entities;
using Brabefen.Events;

using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers {
    internal class WebUpdateEntityMapper : EntityMapperBase {
        const string OLD_PARENT_RELATIVE_URL = "_oldParentRelativeUrl";
        const string NEW_SERVER_RELATIVE_URL = "_newServerRelativeUrl";
        const string NEW_ROOT_RELATIVE_URL = "_rootRelativeUrl";
        /// <summary>
        /// These two keys carry a "WebAddEvent+" prefix, unlike the others, so a reader must use
        /// these exact strings to find the groups and the add-missing flag.
        /// </summary>
        const string WEB_ASSOCIATED_GROUPS = "WebAddEvent+_associatedGroups";
        const string WEB_ASSOCIATED_GROUPS_ADD_MISSING = "WebAddEvent+_allowGroupAdds";
        const string WEB_HAS_UNIQUE_PERMISSIONS = "_hasUniquePermissions";
        const string WEB_HAS_UNIQUE_ROLE_DEFINITONS = "_hasUniqueRoleDefinitions";
        const string WEB_HAS_UNIQUE_ROLE_ASSIGNMENTS = "_hasUniqueRoleAssignments";

        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WebUpdateEvent"; }
        }


        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            ReplicatorWebEntity oldWebEntity = Event.OldEntity as ReplicatorWebEntity;
            ReplicatorWebEntity newWebEntity = Event.NewEntity as ReplicatorWebEntity;
            

            // Only the parent URL is taken from the old entity, and only when it is a
            // ReplicatorWebEntity.
            if (oldWebEntity != null) {
                Fields[OLD_PARENT_RELATIVE_URL] = oldWebEntity.ParentRelativeUrl;
            }

            if (newWebEntity != null) {
                string serverRelativeUrl = newWebEntity.SiteRelativeUrl;

                // Strips a single leading slash, e.g. "/sites/a" becomes "sites/a" and "//x"
                // becomes "/x".
                if(serverRelativeUrl.StartsWith("/"))
                    serverRelativeUrl = serverRelativeUrl.Substring(1);

                // Groups are copied into a plain ArrayList. The foreach casts each element to
                // ReplicatorGroupEntity and throws InvalidCastException on any other type. With no
                // groups the key is not written at all.
                if(newWebEntity.AssociatedGroups!=null) {
                    ArrayList newIGroupEntity = new ArrayList();
                    foreach (ReplicatorGroupEntity groupEntity in newWebEntity.AssociatedGroups) {
                        newIGroupEntity.Add(groupEntity);
                    }
                    Fields[WEB_ASSOCIATED_GROUPS] = newIGroupEntity;
                   
                }

                Fields[NEW_SERVER_RELATIVE_URL] = serverRelativeUrl;
                Fields[NEW_ROOT_RELATIVE_URL] = (Event.NewEntity as EntityBase).RootRelativeUrl;
                Fields[WEB_ASSOCIATED_GROUPS_ADD_MISSING] = newWebEntity.AllowAddOfMissingAssociatedGroups;

                //fields for WebTemplates enhancement scenarios
                Fields[WEB_HAS_UNIQUE_ROLE_DEFINITONS] = newWebEntity.HasUniguePermissionLevels;
                Fields[WEB_HAS_UNIQUE_PERMISSIONS] = newWebEntity.HasUniquePermissions;
                Fields[WEB_HAS_UNIQUE_ROLE_ASSIGNMENTS] = newWebEntity.HasUniquePermissions;
            }

        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            // New objects are built here and DeserializedEntityType is not consulted, so the
            // result is always a ReplicatorWebEntity pair.
            ReplicatorWebEntity oldEntity = new ReplicatorWebEntity();
            ReplicatorWebEntity newEntity = new ReplicatorWebEntity();

            // Both ids are set to Guid.Empty, so neither object refers to an existing entity by
            // id.
            oldEntity.EntityId = Guid.Empty;
            newEntity.EntityId = Guid.Empty;

            oldEntity.ParentRelativeUrl = getField<string>(Fields, OLD_PARENT_RELATIVE_URL);
            newEntity.SiteRelativeUrl = getField<string>(Fields, NEW_SERVER_RELATIVE_URL);
            newEntity.RootRelativeUrl = getField<string>(Fields, NEW_ROOT_RELATIVE_URL);

            // Example: if only "sites/a" was stored under the server-relative key, RootRelativeUrl
            // also becomes "sites/a".
            if (String.IsNullOrEmpty(newEntity.RootRelativeUrl))
                newEntity.RootRelativeUrl = newEntity.SiteRelativeUrl;

            // Each flag is wrapped in a non-null bool?, so the deserialized entity always carries
            // a definite true or false value here.
            newEntity.AllowAddOfMissingAssociatedGroups = new bool?(getField<bool>(Fields, WEB_ASSOCIATED_GROUPS_ADD_MISSING));
            newEntity.HasUniquePermissions = new bool?(getField<bool>(Fields, WEB_HAS_UNIQUE_PERMISSIONS));
            newEntity.HasUniguePermissionLevels = new bool?(getField<bool>(Fields, WEB_HAS_UNIQUE_ROLE_DEFINITONS));
            ArrayList groupEntityList = getField<ArrayList>(Fields, WEB_ASSOCIATED_GROUPS);
            if (groupEntityList != null) {
                List<IGroupEntity> arrGroupEntity = new List<IGroupEntity>();
                // Every stored element must cast to IGroupEntity, or the loop throws
                // InvalidCastException.
                foreach (IGroupEntity groupEntity in groupEntityList) {
                    arrGroupEntity.Add(groupEntity);
                }
                // An empty stored list leaves AssociatedGroups as the constructor set it, instead
                // of assigning a zero-length array.
                if (arrGroupEntity.Count > 0) {
                    newEntity.AssociatedGroups = arrGroupEntity.ToArray();
                }
            }

            Event.OldEntity = oldEntity;
            Event.NewEntity = newEntity;
        }
    }
}
