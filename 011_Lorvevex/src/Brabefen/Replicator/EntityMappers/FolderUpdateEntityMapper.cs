/*
 * Reports the FolderUpdateEvent type name; all field mapping comes unchanged from
 * FolderEntityMapper.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class FolderUpdateEntityMapper : FolderEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.FolderUpdateEvent";
            }
        }
    }
}
