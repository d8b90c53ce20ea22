/*
 * Renders one repeater row per supported event group and fills each row's list box with the
 * replicator events that match the group, the package format, the capture or queue context and the
 * licence. Setting SupportedEventGroups binds the repeater, whose item-bound handler fills the
 * rows, and then indexes each row's controls by group ID in a shared table. loadEvents and both
 * saveEvents overloads walk that table. loadEvents marks a map's events as selected and chooses
 * between a whole-group checkbox and a per-event list view for each row. The save methods read the
 * choices back, using the checkbox when it is visible and the list selection otherwise. Repeater
 * commands switch a row to the list view or select or clear all of its events.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Lorvevex.Replicator;
using Lorvevex.Common;

using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;

using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.WebUICommon
{
	public class EventPicker : System.Web.UI.UserControl
	{
        protected System.Web.UI.WebControls.Repeater rptrEventGroups;
        protected System.Web.UI.WebControls.Panel pnlEnabled;

        protected ReplicationMaps.ReplicationMap _replicationMap;
        protected EventGroup[] _supportedEventGroups;
        /// <summary>
        /// Maps a group ID string, as held in each row's txtEventGroupID, to the EventGrouping of
        /// that row's controls. prepareEventGroups fills it once, and loadEvents and the saveEvents
        /// overloads read it.
        /// </summary>
        protected Hashtable _eventGroupsItems = new Hashtable();

        /// <summary>
        /// Limits prepareEventGroups to a single pass per control instance, because Hashtable.Add
        /// throws when the same group ID key is added twice.
        /// </summary>
        private bool _eventGroupsHaveBeenPrepared = false;

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            // Applies the flag to pnlEnabled, so that panel must already exist when this is set;
            // the panel's state carries over to the controls inside it.
            set
            {
                _enabled = value;
                pnlEnabled.Enabled = _enabled;
            }
        }
        #region Page Events
        /// <summary>
        /// Load handler wired in InitializeComponent; if SupportedEventGroups was already set, the
        /// table is already built and this call does nothing.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
            prepareEventGroups();
        }
        #endregion
        #region Management Functions
        /// <summary>
        /// Walks the repeater rows and records each row's controls under its group ID. Rows whose
        /// txtEventGroupID is missing or empty are skipped, and a text that is not a GUID makes the
        /// Guid constructor throw.
        /// </summary>
        private void prepareEventGroups()
        {
            if (!(_eventGroupsHaveBeenPrepared))
            {
                foreach (RepeaterItem RepeaterItem in this.rptrEventGroups.Items)
                {
                    TextBox txtEventGroupID = (TextBox)(RepeaterItem.FindControl("txtEventGroupID"));
                    ListBox lbEvents = (ListBox)(RepeaterItem.FindControl("lbEvents"));
                    CheckBox chkSelected = (CheckBox)(RepeaterItem.FindControl("chkSelected"));
                    Button btnAdvanced = (Button)(RepeaterItem.FindControl("btnAdvanced"));
                    LinkButton btnSelectAll = (LinkButton)(RepeaterItem.FindControl("btnSelectAll"));
                    LinkButton btnClearAll = (LinkButton)(RepeaterItem.FindControl("btnClearAll"));

                    if (((txtEventGroupID != null) && !(txtEventGroupID.Text == string.Empty)))
                    {
                        EventGrouping EventGrouping;
                        EventGrouping.EventGroupID = new Guid(txtEventGroupID.Text);
                        EventGrouping.chkSelected = chkSelected;
                        EventGrouping.lbEvents = lbEvents;
                        EventGrouping.btnAdvanced = btnAdvanced;
                        EventGrouping.btnSelectAll = btnSelectAll;
                        EventGrouping.btnClearAll = btnClearAll;
                        this._eventGroupsItems.Add(txtEventGroupID.Text, EventGrouping);
                    }
                }
                _eventGroupsHaveBeenPrepared = true;
            }
        }
        #endregion
        #region Properties
        private Lorvevex.Replicator.Replicator _replicator;
        public Lorvevex.Replicator.Replicator Replicator
        {
            get
            {
                if ((_replicator == null))
                {
                    _replicator = new Lorvevex.Replicator.Replicator();
                }
                return _replicator;
            }
        }
        /// <summary>
        /// Setting this binds the repeater, which raises rptrEventGroups_DataBinding for each row,
        /// and only then indexes the rows, so the handlers attached in OnInit must already be in
        /// place.
        /// </summary>
        public EventGroup[] SupportedEventGroups
        {
            get { return _supportedEventGroups; }
            set
            {
                _supportedEventGroups = value;
                this.rptrEventGroups.DataSource = _supportedEventGroups;
                this.rptrEventGroups.DataBind();
                prepareEventGroups();
            }
        }
        private ReplicatorGroupEventsType _replicatorGroupEventsType;
        /// <summary>
        /// Decides which events are listed: CAPTURABLE keeps only capturable events and QUEUEABLE
        /// only queueable ones, while any other value lists none.
        /// </summary>
        public ReplicatorGroupEventsType GroupEventsType
        {
            get { return _replicatorGroupEventsType; }
            set { _replicatorGroupEventsType = value; }
        }
        private PackageFormat _packageFileFormat;
        /// <summary>
        /// Used as a bit mask against each event's PackageFormats; an event is listed when the two
        /// share at least one bit.
        /// </summary>
        public PackageFormat PackageFileFormat
        {
            get { return _packageFileFormat; }
            set { _packageFileFormat = value; }
        }
        #endregion
        #region Functions and Structures

        /// <summary>
        /// Holds references to one row's controls plus its group ID. Because it is a struct,
        /// reading it from the table yields a copy, but the copied fields still point to the same
        /// controls, so property changes made through it reach the page.
        /// </summary>
        public struct EventGrouping
        {
            public Guid EventGroupID;
            public CheckBox chkSelected;
            public ListBox lbEvents;
            public Button btnAdvanced;
            public LinkButton btnSelectAll;
            public LinkButton btnClearAll;
        }
        /// <summary>
        /// Selects each map event in the list box of its group, then sets each group's view from
        /// how many of its events are selected. A map event whose group has no row, or whose ID has
        /// no list item, raises inside the try and is passed over.
        /// </summary>
        public void loadEvents(Lorvevex.Replicator.ReplicationMaps.ReplicationMapEventCollection Events)
        {
            foreach (ReplicationMaps.ReplicationMapEvent RepMapEvent in (BaseCollection)Events)
            {
                try
                {
                    ((EventGrouping)(this._eventGroupsItems[RepMapEvent.EventGroupID.ToString()])).lbEvents.Items.FindByValue(RepMapEvent.EventID.ToString()).Selected = true;
                }
                catch { }
            }

            foreach (EventGrouping EventGroup in this._eventGroupsItems.Values)
            {
                int selectedCount = 0;

                foreach (object Item in EventGroup.lbEvents.Items)
                {
                    if (((ListItem)(Item)).Selected)
                        selectedCount++;
                }

                // Example: with 5 listed events, 0 selected leaves the group checkbox unchecked, 5
                // checks it, and 2 switches the row to the list view, since one checkbox cannot
                // express a partial choice. A group with no items has 0 selected and lands in the
                // first branch.
                if (selectedCount == 0)
                {
                    EventGroup.chkSelected.Checked = false;
                }
                else if (selectedCount == EventGroup.lbEvents.Items.Count)
                {
                    EventGroup.chkSelected.Checked = true;
                }
                else
                {
                    // Force to Advanced
                    EventGroup.btnAdvanced.Visible = false;
                    // Hiding chkSelected is what makes both saveEvents overloads read the per-item
                    // selections for this group.
                    EventGroup.chkSelected.Visible = false;
                    EventGroup.lbEvents.Visible = true;
                    EventGroup.btnSelectAll.Visible = true;
                    EventGroup.btnClearAll.Visible = true;
                }

            }

            // Rows whose list box ended up empty after filtering are hidden; the lookup assumes
            // every row contains lbEvents.
            foreach (RepeaterItem item in this.rptrEventGroups.Items)
            {
                if (((ListBox)(item.FindControl("lbEvents"))).Items.Count < 1)
                {
                    item.Visible = false;
                }
            }
        }


        /// <summary>
        /// Returns the integer IDs of every chosen event across all groups, without their group
        /// IDs. Item values are event IDs written as text by the data-binding handler, so
        /// Convert.ToInt32 reads them back.
        /// </summary>
        public void saveEvents(out ArrayList Events)
        {
            Events = new ArrayList();

            foreach (EventGrouping EventGroup in _eventGroupsItems.Values)
            {
                foreach (ListItem Item in EventGroup.lbEvents.Items)
                {
                    bool isSelected = false;
                    // While the group checkbox is visible it stands for every event in the group,
                    // and individual item selections are ignored.
                    if (EventGroup.chkSelected.Visible)
                    {
                        if (EventGroup.chkSelected.Checked)
                            isSelected = true;
                    }
                    else
                    {
                        if (Item.Selected)
                            isSelected = true;
                    }

                    if (isSelected)
                    {
                        Events.Add(System.Convert.ToInt32(Item.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Brings the map's event collection in line with the picker and reports whether its count
        /// moved. A read-only collection is left untouched and yields false.
        /// </summary>
        public bool saveEvents(Lorvevex.Replicator.ReplicationMaps.ReplicationMapEventCollection Events)
        {
            bool eventsChanged = false;
            
            if (!(Events.ReadOnly))
            {
                // Distinct event IDs already in the map, counted before any change; a repeated
                // EventID makes Dictionary.Add throw, and that repeat is skipped.
                Dictionary<int, ReplicationMapEvent> eventCopy = new Dictionary<int, ReplicationMapEvent>();

                foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapEvent replicationMapEvent in Events)
                {
                    try
                    {
                        eventCopy.Add(replicationMapEvent.EventID, replicationMapEvent);
                    }
                    catch
                    {

                    }
                }
                int iEventCount = eventCopy.Count;

                foreach (EventGrouping EventGroup in this._eventGroupsItems.Values)
                {
                    ListItemCollection Items = EventGroup.lbEvents.Items;

                    // A group whose list box is empty had every event filtered out at binding, so
                    // all of that group's events known to the replicator are removed from the map.
                    if (Items.Count == 0)
                    {
                        System.Collections.Generic.List<Lorvevex.Replicator.ReplicatorEvent> evts =
                            this.Replicator.ReplicatorEventsList.GetEventsByGroupID(EventGroup.EventGroupID);

                        if (evts != null)
                        {
                            foreach (Lorvevex.Replicator.ReplicatorEvent evt in evts)
                            {
                                // remove it from the list if it exists
                                if (Events.Contains(EventGroup.EventGroupID, evt.EventID))
                                    Events.Remove(EventGroup.EventGroupID, evt.EventID);
                            }
                        }
                    }
                    else
                    {
                        foreach (ListItem listItem in Items)
                        {
                            bool br = false;

                            if (EventGroup.chkSelected.Visible)
                            {
                                if (EventGroup.chkSelected.Checked)
                                    br = true;
                            }
                            else
                            {
                                if (listItem.Selected)
                                    br = true;
                            }

                            // Chosen events are added under this group; events that are not chosen
                            // are removed only when present, and entries under other group IDs are
                            // not touched here.
                            if (br)
                            {
                                Events.Add(EventGroup.EventGroupID, Convert.ToInt32(listItem.Value));
                                eventCopy.Remove(Convert.ToInt32(listItem.Value));
                            }
                            else if (Events.Contains(EventGroup.EventGroupID, Convert.ToInt32(listItem.Value)))
                            {
                                Events.Remove(EventGroup.EventGroupID, Convert.ToInt32(listItem.Value));
                            }
                        }
                    }
                }
                // Only the final count of Events is compared with the number of distinct IDs at
                // the start, so swapping one event for another, which leaves the count unchanged,
                // reports false.
                eventsChanged = !(iEventCount == Events.Count);
            }
            return eventsChanged;
        }

        #endregion
		#region Base Overrides
		/// <summary>
		/// Attaches the repeater and Load handlers before the base initialisation, so they are in
		/// place before Load and before any data binding.
		/// </summary>
		override protected void OnInit(System.EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		#endregion
		#region Code Generated by Visual Web Designer
		private void InitializeComponent()
		{
            this.rptrEventGroups.ItemDataBound +=new RepeaterItemEventHandler(rptrEventGroups_DataBinding);
            this.rptrEventGroups.ItemCommand += new RepeaterCommandEventHandler(rptrEventGroups_ItemCommand);
            this.Load += new System.EventHandler(Page_Load);
		}
		#endregion

        /// <summary>
        /// Handles the row buttons: ADVANCED shows the list box and the select and clear links and
        /// hides and unchecks the group checkbox. SELECTALL selects every listed event, and any
        /// other command name clears the list's selection.
        /// </summary>
        private void rptrEventGroups_ItemCommand(Object source, RepeaterCommandEventArgs e)
        {
            ListBox lbEvents = (ListBox)(e.Item.FindControl("lbEvents"));

            if ((e.CommandName == "ADVANCED"))
            {
                if ((lbEvents != null))
                {
                    lbEvents.Visible = true;
                    Button btnAdvanced = (Button)(e.Item.FindControl("btnAdvanced"));
                    CheckBox chkSelected = (CheckBox)(e.Item.FindControl("chkSelected"));
                    LinkButton btnSelectAll = (LinkButton)(e.Item.FindControl("btnSelectAll"));
                    LinkButton btnClearAll = (LinkButton)(e.Item.FindControl("btnClearAll"));
                    btnAdvanced.Visible = false;
                    chkSelected.Visible = false;
                    chkSelected.Checked = false;
                    btnSelectAll.Visible = true;
                    btnClearAll.Visible = true;
                }
            }
            else
            {
                if ((e.CommandName == "SELECTALL"))
                {
                    foreach (ListItem listItem in lbEvents.Items)
                    {
                        listItem.Selected = true;
                    }
                }
                else
                {
                    lbEvents.ClearSelection();
                }
            }
        }

        /// <summary>
        /// Runs for each bound row as the ItemDataBound handler. It writes the group ID into
        /// txtEventGroupID for prepareEventGroups to read back, then adds to lbEvents every
        /// replicator event that belongs to the group and passes the format, context and licence
        /// tests.
        /// </summary>
        private void rptrEventGroups_DataBinding(System.Object sender, RepeaterItemEventArgs e)
        {
            EventGroup EventGroup = ((EventGroup)(e.Item.DataItem));
            TextBox txtEventGroupID = (TextBox)(e.Item.FindControl("txtEventGroupID"));
            Button btnAdvanced = (Button)(e.Item.FindControl("btnAdvanced"));
            CheckBox chkSelected = (CheckBox)(e.Item.FindControl("chkSelected"));
            ListBox lbEvents = (ListBox)(e.Item.FindControl("lbEvents"));

            if (EventGroup != null)
            {
                // A disabled group keeps its list box usable but blocks the group checkbox and the
                // switch to the list view.
                if (!EventGroup.Enabled)
                {
                    chkSelected.Enabled = false;
                    btnAdvanced.Enabled = false;
                }

                txtEventGroupID.Text = EventGroup.EventGroupID.ToString();


                foreach (ReplicatorEvent ReplicatorEvent in ((BaseCollection)this.Replicator.ReplicatorEventsList))
                {
                    if ((ReplicatorEvent.PackageFormats & this.PackageFileFormat) != 0)
                    {
                        bool validForContext = ((this.GroupEventsType == ReplicatorGroupEventsType.CAPTURABLE) && ReplicatorEvent.Capturable);
                        validForContext = validForContext || ((this.GroupEventsType == ReplicatorGroupEventsType.QUEUEABLE) && ReplicatorEvent.Queueable);

                        // be sure to include the events that requires hooks when SC2010 premium features are enabled
                        bool forLic = ReplicatorEvent.Visible && ReplicatorEvent.Licensed && (this.Replicator.License.IsEnabledFeature(
                            Lorvevex.Common.LicenseFeatureType.AllowDatabaseHooksMode) || (!(this.Replicator.License.IsEnabledFeature(
                            Lorvevex.Common.LicenseFeatureType.AllowDatabaseHooksMode)) && !(ReplicatorEvent.RequiresHooks)));

                        // Besides matching the group, an event must be visible and licensed. If it
                        // requires hooks, the licence must also allow database hooks mode; events
                        // without hooks pass regardless of that feature.
                        if ((ReplicatorEvent.EventGroupID == EventGroup.EventGroupID &&
                            validForContext &&
                            forLic))
                        {
                            // The list item's value is the event ID as text, which the save
                            // methods convert back with Convert.ToInt32.
                            ListItem Item = new ListItem(ReplicatorEvent.EventDescription, ReplicatorEvent.EventID.ToString());
                            lbEvents.Items.Add(Item);
                        }
                    }
                }
            }
        }
    }
}
