/*
 * Reports the FormLibraryItemAddEvent type name, reusing the form library item mapping and its
 * relink flag unchanged.
 */
namespace Brabefen.Replicator.EntityMappers
{
    internal class FormLibraryItemAddEntityMapper : FormLibraryItemEntityMapper
    {
        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.FormLibraryItemAddEvent";
            }
        }
    }
}
