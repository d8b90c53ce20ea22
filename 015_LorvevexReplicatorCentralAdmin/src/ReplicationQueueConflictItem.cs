/*
 * Holds one conflict event for the conflicts repeater: the queue-item id, event id, status date,
 * title, description and status message. MonitorConflicts_UC.getEvents fills it, and the
 * repeater's data binding reads it through these properties.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Deployment;
using System.Resources;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// A value type, so each copy placed in the list or array is independent, and setting a
    /// property on a copy leaves the others unchanged.
    /// </summary>
    internal struct ReplicationQueueConflictItem
    {
        private Guid _queueItemID;
        private Guid _eventID;
        private DateTime _statusDate;
        private String _eventTitle;
        private String _eventDescription;
        private String _statusMessage;
        private String _url;

        public Guid QueueItemID
        {
            get { return _queueItemID; }
            set { _queueItemID = value; }
        }
        public Guid EventID
        {
            get { return _eventID; }
            set { _eventID = value; }
        }
        public DateTime StatusDate
        {
            get { return _statusDate; }
            set { _statusDate = value; }
        }
        public String EventTitle
        {
            get { return _eventTitle; }
            set { _eventTitle = value; }
        }
        public String EventDescription
        {
            get { return _eventDescription; }
            set { _eventDescription = value; }
        }
        public String StatusMessage
        {
            get { return _statusMessage; }
            set { _statusMessage = value; }
        }
        /// <summary>
        /// getEvents never assigns Url, so items built there leave it null.
        /// </summary>
        public String Url
        {
            get { return _url; }
            set { _url = value; }
        }
    }
}
