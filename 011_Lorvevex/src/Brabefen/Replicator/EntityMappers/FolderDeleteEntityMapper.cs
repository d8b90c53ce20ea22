/*
 * Reports the FolderDeleteEvent type name; all field mapping comes unchanged from
 * FolderEntityMapper.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class FolderDeleteEntityMapper : FolderEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.FolderDeleteEvent";
            }
        }
    }
}
