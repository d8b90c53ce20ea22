using System;
using System.Collections.Generic;
using System.Collections;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.EntityMappers
{
    /// <summary>
    /// Maps data to and from <see cref="SecurableObjectEvent"/> objects.
    /// </summary>
    class SecurableObjectEntityMapper : EntityMapperBase
    {
        #region constants
        /// <summary>
        /// The key text must match on both farms, so it stays exactly as spelled here, including
        /// its odd spelling; changing it would stop deserialization from finding the value.
        /// </summary>
        private const string UNIQUE_PERMISSIONS =
            "SecurableObjectEvent+_uniguePermissions";

        private const string ROLE_ASSIGNMENTS =
            "SecurableObjectEvent+_roleAssignments";
        #endregion

        #region EntityMapperBase overrides
        public override string EventTypeName
        {
            get
            { throw new System.NotImplementedException(); }
        }

        /// <summary>
        /// Only list items and lists are handled; any other entity pair, or a pair whose old and
        /// new types differ, leaves Fields untouched.
        /// </summary>
        public override void Serialize(
            Lorvevex.Replicator.EventHandlers.ControllerEvent Event,
            System.Collections.Hashtable Fields)
        {
            if (Event.OldEntity is ReplicatorListItemEntity
                && Event.NewEntity is ReplicatorListItemEntity)
            {
                serializeReplicatorListItemEntity(Event, Fields);
            }
            else if (Event.OldEntity is ReplicatorListEntity
                && Event.NewEntity is ReplicatorListEntity)
            {
                serializeReplicatorListEntity(Event, Fields);
            }
        }

        private void serializeReplicatorListItemEntity(
            Lorvevex.Replicator.EventHandlers.ControllerEvent Event,
            System.Collections.Hashtable Fields)
        {
            ReplicatorListItemEntity oldSPListItem = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newSPListItem = (ReplicatorListItemEntity)Event.NewEntity;

            // A null new entity writes nothing at all, not even the unique-permissions flag.
            if (newSPListItem != null)
            {
                // If the SPListItem does not have unique permissions
                // then do not populate the ROLE_ASSIGNMENTS field.
                // This indicates to the Manager that the target item
                // should be updated to reflect its container's
                // roles.
                Fields[UNIQUE_PERMISSIONS] = newSPListItem.HasUniquePermissions;

                // For items the role-assignments key is left out entirely when permissions are
                // inherited, while lists always write it, possibly empty.
                if (newSPListItem.HasUniquePermissions)
                {
                    ContextCollection column = new ContextCollection();

                    foreach (IPermissionEntity spp in newSPListItem.Permissions)
                    {
                        column.Add(spp);
                    }

                    Fields[ROLE_ASSIGNMENTS] = column;
                }
            }
        }

        private void serializeReplicatorListEntity(
            Lorvevex.Replicator.EventHandlers.ControllerEvent Event,
            System.Collections.Hashtable Fields)
        {
            ReplicatorListEntity oldSPList = (ReplicatorListEntity)Event.OldEntity;
            ReplicatorListEntity newSPList = (ReplicatorListEntity)Event.NewEntity;

            if (newSPList != null)
            {
                // If the SPList does not have unique permissions
                // then leave the ROLE_ASSIGNMENTS field empty.
                // This indicates to the Manager that the target list
                // should be updated to reflect its container's
                // roles.
                Fields[UNIQUE_PERMISSIONS] = newSPList.HasUniquePermissions;

                // The collection is created before the check so that a list which inherits
                // permissions still sends an empty ROLE_ASSIGNMENTS entry.
                ContextCollection column = new ContextCollection();

                if (newSPList.HasUniquePermissions)
                {
                    foreach (IPermissionEntity spp in newSPList.Permissions)
                    {
                        column.Add(spp);
                    }
                }

                // The column will be empty if the SPList
                // inherits permissions.
                Fields[ROLE_ASSIGNMENTS] = column;
            }
        }

        public override void Deserialize(
            Lorvevex.Replicator.EventHandlers.ControllerEvent Event,
            System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            // Both entities are built from the supplied type, so that type must have a public
            // parameterless constructor and implement IEntity.
            IEntity oldEntity = (IEntity)Activator.CreateInstance(DeserializedEntityType);
            IEntity newEntity = (IEntity)Activator.CreateInstance(DeserializedEntityType);

            List<IPermissionEntity> listOfDeserializedPermissions =
                deserializePermissions(Event, Fields, oldEntity, newEntity);

            // deserializePermissions always returns a list, so this check never fails; an empty
            // list still overwrites Permissions with an empty array.
            if (listOfDeserializedPermissions != null)
            {
                // The item check comes first so that item permissions are routed to the item
                // interface before the list case is tried.
                if (oldEntity is ReplicatorListItemEntity && newEntity is ReplicatorListItemEntity)
                {
                    // Assign the permissions list directly.
                    ((IListItemEntity)newEntity).Permissions = listOfDeserializedPermissions.ToArray();
                }
                else if (oldEntity is IListEntity && newEntity is IListEntity)
                {
                    // Assign the permissions list directly.
                    ((IListEntity)newEntity).Permissions = listOfDeserializedPermissions.ToArray();
                }
            }


            Event.OldEntity = oldEntity;
            Event.NewEntity = newEntity;
        }

        private List<IPermissionEntity> deserializePermissions(
            Lorvevex.Replicator.EventHandlers.ControllerEvent Event,
            System.Collections.Hashtable Fields, IEntity OldEntity, IEntity NewEntity)
        {
            List<IPermissionEntity> listOfDeserializedPermissions =
                new List<IPermissionEntity>();

            // If the contained item has unique permissions then the
            // ROLE_ASSIGNMENTS field will be populated with role
            // assignment strings. If there are no role assignments
            // then the item has special permission settings that
            // do not have role assignments.
            bool hasUniquePermissions = false;

            // SPListItems and SPLists have different API calls for getting
            // or setting permissions, so the source of the call will determine
            // where the permission list is put onto the target object.
            if (NewEntity is ReplicatorListItemEntity)
            {
                ReplicatorListItemEntity newSPListItem = (ReplicatorListItemEntity)NewEntity;

                // Set the HasUniquePermissions property.
                newSPListItem.HasUniquePermissions =
                    this.getField<bool>(Fields, UNIQUE_PERMISSIONS);

                hasUniquePermissions = newSPListItem.HasUniquePermissions; // For readability in the next code chunk.
            }
            else
            {
                // Any entity that is not a list item is cast as a list here, so any other type
                // throws InvalidCastException.
                ReplicatorListEntity newSPList = (ReplicatorListEntity)NewEntity;

                // Set the HasUniquePermissions property.
                newSPList.HasUniquePermissions =
                    this.getField<bool>(Fields, UNIQUE_PERMISSIONS);

                hasUniquePermissions = newSPList.HasUniquePermissions; // For readability during debugging.
            }

            // With inherited permissions the ROLE_ASSIGNMENTS field is never read, so its absence
            // for items does no harm.
            if (hasUniquePermissions)
            {
                // Get the permissions list.
                ContextCollection column =
                    this.getField<ContextCollection>(Fields, ROLE_ASSIGNMENTS);

                // Every element in the collection must be an IPermissionEntity, or the foreach
                // cast throws.
                foreach (IPermissionEntity permission in column)
                {
                    listOfDeserializedPermissions.Add(permission);
                }
            }

            // SPListItems and SPLists have different API calls for getting
            // or setting permissions. Those calls will be made elsewhere.
            return listOfDeserializedPermissions;
        }
        #endregion
    }
}
