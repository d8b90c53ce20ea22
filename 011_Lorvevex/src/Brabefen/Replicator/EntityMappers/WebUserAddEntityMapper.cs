/*
 * Maps user add, update and delete events to and from the field table by storing the whole user
 * entity under string keys. A shared abstract base declares the keys and gives empty Serialize and
 * Deserialize bodies. Each subclass names its event type and overrides both methods. Add and
 * update write the user under two keys and, when reading, try one key and then the other, so a
 * table holding either key still yields the user. Every Deserialize puts the same user object in
 * both the old and new slots.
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
    /// The base's empty overrides mean a subclass that does not override a method writes or reads
    /// nothing for that step.
    /// </summary>
    internal abstract class WebUserEntityMapper : EntityMapperBase {
        protected const string USER = "_user";
        protected const string WEB_ADD_USER = "WebUserAdd+_user";
        protected const string WEB_USER = "WebUserEvent+_user";

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
        }
    }

    internal class WebUserAddEntityMapper : WebUserEntityMapper {
        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WebUserAdd"; }
        }

        /// <summary>
        /// The new entity is stored twice, under WEB_USER and USER, so a reader looking for either
        /// key finds it.
        /// </summary>
        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            Fields[WEB_USER] = Event.NewEntity;
            Fields[USER] = Event.NewEntity;
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            // USER is read first and WEB_USER only when USER yields null; if both are absent, both
            // slots end up null.
            ReplicatorUserEntity user = getField<ReplicatorUserEntity>(Fields, USER);
            if (user == null) {
                user = getField<ReplicatorUserEntity>(Fields, WEB_USER);
            }

            Event.OldEntity = user;
            Event.NewEntity = Event.OldEntity;
        }
    }

    internal class WebUserUpdateEntityMapper : WebUserEntityMapper {
        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WebUserUpdate"; }
        }

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            // Update stores under WEB_ADD_USER and WEB_USER, not USER, so its Deserialize reads
            // those two keys in that order.
            Fields[WEB_ADD_USER] = Event.NewEntity;
            Fields[WEB_USER] = Event.NewEntity;
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            ReplicatorUserEntity user = getField<ReplicatorUserEntity>(Fields, WEB_ADD_USER);
            if (user == null) {
                user = getField<ReplicatorUserEntity>(Fields, WEB_USER);
            }

            Event.OldEntity = user;
            Event.NewEntity = Event.OldEntity;
        }
    }

    internal class WebUserDeleteEntityMapper : WebUserEntityMapper {
        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WebUserDelete"; }
        }

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            // Delete takes the user from OldEntity, where add and update take NewEntity, and
            // writes it under USER alone.
            Fields[USER] = Event.OldEntity;
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            Event.OldEntity = getField<ReplicatorUserEntity>(Fields, USER);
            Event.NewEntity = Event.OldEntity;
        }
    }
}
