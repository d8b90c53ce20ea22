/*
 * Maps permission level add and update events by packing the event's old and new levels into one
 * PermissionLevelEntityPair under one key, and unpacking it on read. Both mappers also write three
 * unique-permission flags, always as true. The update mapper derives from the add mapper but
 * overrides both methods with its own keys.
 */
using System;
using System.Collections;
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
    /// <summary>
    /// Uses as-casts, so an entity that is not an IPermissionLevelEntity is stored in the pair as
    /// null instead of throwing.
    /// </summary>
    internal class WebRoleEntityMapper : EntityMapperBase {
        const string ROLE = "_role";
        const string HAS_UNIQUE_PERMISSIONS = "WebEvent+_hasUniquePermissions";
        const string HAS_UNIQUE_ROLE_DEFS = "WebEvent+_hasUniqueRoleDefinitions";
        const string HAS_UNIQUE_ROLE_ASSIGNMENTS = "WebEvent+_hasUniqueRoleAssignments";

        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WebRoleAdd"; }
        }

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {

            PermissionLevelEntityPair viewPair = new PermissionLevelEntityPair();
            viewPair.OldPermissionLevel = Event.OldEntity as IPermissionLevelEntity;
            viewPair.NewPermissionLevel = Event.NewEntity as IPermissionLevelEntity;

            Fields[ROLE] = viewPair;

            //fields for WebTemplates enhancement scenarios
            Fields[HAS_UNIQUE_PERMISSIONS] = true;
            Fields[HAS_UNIQUE_ROLE_DEFS] = true;
            Fields[HAS_UNIQUE_ROLE_ASSIGNMENTS] = true;
        }

        /// <summary>
        /// With no pair under "_role", the event's entities are left unchanged.
        /// </summary>
        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {

            PermissionLevelEntityPair viewPair = getField<PermissionLevelEntityPair>(Fields, ROLE);
            if (viewPair != null) {
                Event.OldEntity = viewPair.OldPermissionLevel;
                Event.NewEntity = viewPair.NewPermissionLevel;
            }
        }
    }

    /// <summary>
    /// Same flags as the add mapper, but the pair is stored under two keys of its own.
    /// </summary>
    internal class WebRoleUpdateEntityMapper : WebRoleEntityMapper {
        const string OLD_ROLE = "OLD_ROLE";
        const string ROLE = "WebRoleAdd+_role";
        const string HAS_UNIQUE_PERMISSIONS = "WebEvent+_hasUniquePermissions";
        const string HAS_UNIQUE_ROLE_DEFS = "WebEvent+_hasUniqueRoleDefinitions";
        const string HAS_UNIQUE_ROLE_ASSIGNMENTS = "WebEvent+_hasUniqueRoleAssignments";

        public override string EventTypeName => "Lorvevex.Replicator.EventHandlers.WebRoleUpdate";

        public override void Serialize(ControllerEvent Event, Hashtable Fields) {

            PermissionLevelEntityPair viewPair = new PermissionLevelEntityPair();
            viewPair.OldPermissionLevel = Event.OldEntity as IPermissionLevelEntity;
            viewPair.NewPermissionLevel = Event.NewEntity as IPermissionLevelEntity;

            // The same pair object is stored under "OLD_ROLE" and under "WebRoleAdd+_role";
            // Deserialize reads only the second key.
            Fields[OLD_ROLE] = viewPair;
            Fields[ROLE] = viewPair;

            //fields for WebTemplates enhancement scenarios
            Fields[HAS_UNIQUE_PERMISSIONS] = true;
            Fields[HAS_UNIQUE_ROLE_DEFS] = true;
            Fields[HAS_UNIQUE_ROLE_ASSIGNMENTS] = true;
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType) {

            // Reads "WebRoleAdd+_role", not the base's "_role", so a table written by the add
            // mapper yields no pair here, and the event keeps its entities.
            PermissionLevelEntityPair viewPair = getField<PermissionLevelEntityPair>(Fields, ROLE);
            if (viewPair != null) {
                Event.OldEntity = viewPair.OldPermissionLevel;
                Event.NewEntity = viewPair.NewPermissionLevel;
            }
        }
    }
}
