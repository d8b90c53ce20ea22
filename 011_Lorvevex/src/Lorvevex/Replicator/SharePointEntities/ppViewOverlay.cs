/*
 * Represents a calendar view overlay in replication and takes part in web-part-page sync through
 * IWebPartPage. Its constructor hands the view to the base entity. ApplyEvent, AddEvent and
 * LoadState have empty bodies, so no event is queued, applied or loaded for an overlay.
 */
namespace Lorvevex.Replicator.SharePointEntities
{
    using System;
    using System.Collections.Generic;
    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.SharePointEvents;
    using Lorvevex.Replicator.Utilities;
    using Lorvevex.Replicator.Utilities.Databases;
    using Lorvevex.Replicator.Utilities.Settings;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Publishing;
    using Brabefen.Replicator.Entities;
    using Brabefen.Entities;
    using Lorvevex.Replicator.Interfaces;

    [Serializable()]
    public class  ppViewOverlay : SharePointEntity, IWebPartPage
    {
        #region Private Members
			private string _WebUrl = string.Empty;
			private string _CalendarUrl = string.Empty;
			private string _ListTitle = string.Empty;
			private string _ViewName = string.Empty;
			private string _ViewUrl = string.Empty;

        #endregion

        #region Constructor

		 public ppViewOverlay(SPView View, Web Web)
            :base(View)
		{

		}

        #endregion

        #region Public Properties

     
			public string WebUrl
			{
				get{return _WebUrl;}
			}
     
			public string CalendarUrl
			{
				get{return _CalendarUrl;}
			}
     
			public string ListTitle
			{
				get{return _ListTitle;}
			}
     
			public string ViewName
			{
				get{return _ViewName;}
			}
     
			public string ViewUrl
			{
				get{return _ViewUrl;}
			}

        #endregion

    #region Web Part Page Event is must because of automatic webpart page sync
        /// <summary>
        /// The empty body means that a web-part-page event applied to an overlay changes nothing on
        /// the page.
        /// </summary>
        public void ApplyEvent(Web RepWeb, SPFile WebPartPageFile, ReplicatorListEntity ViewParentList, ReplicationPackageEvent RepEvent, bool processUnSupportedWebParts, bool treatUnSupportedAsErrors, bool CheckOutPage, bool ClearPage, bool IsPageView, Guid ViewGuid)
        {

        }
#endregion


        #region Abstract Functions

        /// <summary>
        /// The empty body means that no replication event is queued for an overlay, whatever the
        /// arguments.
        /// </summary>
        public override void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventTypeId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            
        }

        public override void LoadState(object SharePointEntity, SharePointEvents.Event SharePointEvent, ReplicationPackageEvent RepEvent)
        {
            
        }

        #endregion
    }
}
