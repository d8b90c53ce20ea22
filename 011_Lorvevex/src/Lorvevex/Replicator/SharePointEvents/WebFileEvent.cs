using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A file stored directly in a web (outside any list) was added, changed or deleted.
    /// </summary>
    public class WebFileEvent : WebEvent
    {
        /// <summary>
        /// Web file codes follow the web codes 700 to 702 without a gap.
        /// </summary>
        public new enum Events
        {
            WebFileAdd = 703,
            WebFileUpdate = 704,
            WebFileDelete = 705
        }

        public WebFileEvent() { }

        public WebFileEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected override IEntity createEntity()
        {
            return new FileEntity();
        }
    }
}
