/*
 * Event type for managed metadata changes, built from a row of its parent event collection. The
 * constructor hands all its arguments unchanged to the base Event class.
 */
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator;
using System.Data;

namespace Lorvevex.Replicator.SharePointEvents
{
    public class ManagedMetadataEvent : Event
    {
        public ManagedMetadataEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow) { }
        
        public enum Events
        {
            ManagedMetadataEvent = 6000
        }
    }
}
