using System;
using System.Text;
using System.Collections;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for EventGroup.
	/// </summary>
	public class EventGroup
	{
		private bool _enabled = true;
		private Guid _eventGroupID = Guid.Empty;
		private string _name = string.Empty;

		/// <summary>
		/// Neither argument is checked, so a null Name would make the by-name indexer throw when it
		/// reaches this group.
		/// </summary>
		public EventGroup(Guid EventGroupID, string Name)
		{
			this._eventGroupID = EventGroupID;
			this._name = Name;
		}

		/// <summary>
		/// Get the ID of the event group.
		/// </summary>
		public Guid EventGroupID
		{
			get{return(this._eventGroupID);}
		}
		/// <summary>
		/// EvventGroupName
		/// </summary>
		public string Name
		{
			get{return(this._name);}
		}

		/// <summary>
		/// Specify whether this event group is enabled.
		/// </summary>
		public bool Enabled
		{ 
			get{return(this._enabled);}
			set{this._enabled = value;}
		}
	}	//public class EventGroup

	/// <summary>
	/// Summary description for EventGroupCollection.
	/// </summary>
	public class EventGroupCollection : System.Collections.ArrayList
	{
		/// <summary>
		/// Each new collection holds these six groups in this fixed order, with names taken from
		/// the current resource text.
		/// </summary>
		public EventGroupCollection()
        {
            this.Add
                (new EventGroup(EventGroupIds.ListItemEvents, 
                ResourceText.GetString("EVENT_GROUP_COLL_LIST_ITEM_EVENT")));
            this.Add
                (new EventGroup(EventGroupIds.ListEvents, 
                ResourceText.GetString("EVENT_GROUP_COLL_LIST_EVENT")));
            this.Add
                (new EventGroup(EventGroupIds.WebEvents, 
                ResourceText.GetString("EVENT_GROUP_COLL_WEB_SITE_EVENT")));
            this.Add
                (new EventGroup(EventGroupIds.SiteEvents, 
                ResourceText.GetString("EVENT_GROUP_COLL_SITE_COLL_EVENT")));
            this.Add
                (new EventGroup(EventGroupIds.WebApplicationEvents, 
                ResourceText.GetString("EVENT_GROUP_COLL_WEB_APP_EVENT")));
            this.Add
                (new EventGroup(EventGroupIds.WorkFlowEvents, 
                ResourceText.GetString("EVENT_GROUP_COLL_WORKFLOW_EVENT")));
        }

		/// <summary>
		/// Get a EventGroup object by EventGroup ID.
		/// </summary>
		public EventGroup this[Guid EventGroupID]
		{
			// This is a linear search that returns the first match, or null when no group has the
			// ID.
			get
			{
				foreach(EventGroup eventGroup in this)
				{
					if(eventGroup.EventGroupID == EventGroupID)
					{
						return(eventGroup);
					}
				}	//foreach(EventGroup eventGroup in this)

				return(null);
			}
		}	//public EventGroup this [Guid EventGroupID]

		/// <summary>
		/// Get a EventGroup object by EventGroup name.
		/// </summary>
		public EventGroup this[string EventGroupName]
		{
			get
			{
				// The name comparison is ordinal and case-sensitive, so it must use the localized
				// text exactly as loaded.
				foreach(EventGroup eventGroup in this)
				{
					if(eventGroup.Name.Equals(EventGroupName))
					{
						return(eventGroup);
					}
				}	//foreach(EventGroup eventGroup in this)

				return(null);
			}
		}	//public EventGroup this [string EventGroupName] 

    }
}	//namespace Lorvevex.Replicator
