using System.Collections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class GroupDeleteEntityMapper : GroupEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.GroupDeleteEvent";
            }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            // Stores the old entity directly instead of a GroupPair.
            Fields[WEB_GROUP] = Event.OldEntity;
        }
    }
}
