/*
 * Reports the FolderAddEvent type name; all field mapping comes unchanged from FolderEntityMapper.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class FolderAddEntityMapper : FolderEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.FolderAddEvent";
            }
        }
    }
}
