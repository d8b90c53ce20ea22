/*
 * An event controller whose target lookup and apply steps both do nothing, so an event routed here
 * is accepted without touching any entity.
 */
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Entities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.EventControllers
{
	class DummyController: ReplicatorEventController
	{
		public override void FindTargetEntity(bool ThrowExceptionIfMissing)
		{
			// do nothing
		}

		public override void Apply(ReplicationQueueItem QueueItem)
		{
			//do nothing
		}
	}
}
