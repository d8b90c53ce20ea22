/*
 * Reports the GroupAddEvent type name, packing old and new groups exactly as GroupEntityMapper
 * does.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class GroupAddEntityMapper : GroupEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.GroupAddEvent";
            }
        }
    }
}
