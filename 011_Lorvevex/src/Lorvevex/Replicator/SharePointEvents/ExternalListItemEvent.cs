using System;
using System.Data;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// Item event of an external (business data) list, list template 600. EventFactory routes every
    /// item code of such lists here; the items replicate as list items of the external list.
    /// </summary>
    public class ExternalListItemEvent : ListItemEvent
    {
        public ExternalListItemEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }
    }
}
