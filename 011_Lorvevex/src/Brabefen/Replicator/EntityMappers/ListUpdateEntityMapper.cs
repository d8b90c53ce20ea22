/*
 * Maps list update events just as list additions are mapped. All serialization is inherited from
 * ListAddEntityMapper, and only the reported event type name changes.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Microsoft.SharePoint;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ListUpdateEntityMapper : ListAddEntityMapper
    {
        #region Public Methods

        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ListUpdateEvent"; }
        }
        #endregion
    }
}
