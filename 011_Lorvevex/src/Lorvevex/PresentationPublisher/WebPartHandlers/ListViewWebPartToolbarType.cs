/*
 * Toolbar styles for a list view web part, numbered from 0.
 */
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal enum ListViewWebPartToolbarType
    {
        Full = 0,
        Summary = 1,
        NoToolbar = 2
    }
}
