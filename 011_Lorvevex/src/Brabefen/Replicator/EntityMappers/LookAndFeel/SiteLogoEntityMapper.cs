/*
 * Carries a web entity's site logo URL and description through an event's field table. Serialize
 * copies the two values from the event's new entity under two fixed keys. Deserialize builds a
 * fresh entity of the requested type and writes the values back into it. Both methods use the same
 * key constants, so the names written are the names read.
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

namespace Brabefen.Replicator.EntityMappers.LookAndFeel {
	internal class SiteLogoEntityMapper : EntityMapperBase {
        // siteLogo Entity remap
        const string SITE_LOGO_URL_REMAP = "_SiteLogoUrlRemap";
        const string SITE_LOGO_DESCRIPTION = "_SiteLogoDescription";

		/// <summary>
		/// Names the event type this mapper handles; the string must match that event's full type
		/// name exactly.
		/// </summary>
		public override string EventTypeName {
			get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteLogoUpdateEvent"; }
		}
		
		public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            ReplicatorWebEntity oldWebEntity = Event.OldEntity as ReplicatorWebEntity;
            ReplicatorWebEntity newWebEntity = Event.NewEntity as ReplicatorWebEntity;

			// If the new entity is missing or is not a ReplicatorWebEntity, nothing is written and
			// Fields stays as it was.
			if(newWebEntity != null) {
				Fields[SITE_LOGO_URL_REMAP] = newWebEntity.SiteLogoUrl;
				Fields[SITE_LOGO_DESCRIPTION] = newWebEntity.SiteLogoDescription;
            }
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            // DeserializedEntityType needs a public parameterless constructor and must produce a
            // ReplicatorWebEntity, or the next cast throws InvalidCastException.
            IEntity newEntity = (IEntity)Activator.CreateInstance(DeserializedEntityType);
            ReplicatorWebEntity webEntity = (ReplicatorWebEntity)newEntity;

			webEntity.SiteLogoUrl = getField<SPUrlEntity>(Fields, SITE_LOGO_URL_REMAP);
			webEntity.SiteLogoDescription = getField<string>(Fields, SITE_LOGO_DESCRIPTION);
			
            // Old and new slots get the same instance, so a later change through one is seen
            // through the other.
            Event.OldEntity = webEntity;
            Event.NewEntity = webEntity;
        }
    }
}
