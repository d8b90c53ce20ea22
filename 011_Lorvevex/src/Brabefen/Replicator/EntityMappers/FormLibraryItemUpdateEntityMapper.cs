/*
 * Reports the FormLibraryItemUpdateEvent type name, inheriting the form library add mapping and
 * its field handling unchanged.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class FormLibraryItemUpdateEntityMapper : FormLibraryItemAddEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.FormLibraryItemUpdateEvent";
            }
        }
    }
}
