/*
 * Lets a user choose replication events grouped by event group, showing each group either as one
 * all-or-nothing checkbox or as an expanded multi-select list. Setting SupportedEventGroups binds
 * the repeater, and its per-item handler fills each list with the events that pass the
 * package-format, grouping-type, visibility and license filters. The controls of each item are
 * then indexed by group ID in a table that Page_Load rebuilds on every request. loadEvents copies
 * a map's saved events into the lists and picks a view for each group. The saveEvents overloads
 * read the choice back, either as a list of event IDs or by editing a map event collection in
 * place. GroupEventsType and PackageFileFormat must be set before SupportedEventGroups, since
 * binding reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Lorvevex.Common;

using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.CentralAdmin
{
	/// <summary>
	///		Summary description for EventPicker.
	/// </summary>
	public class EventPicker : UserControl
	{
        #region Protected Variables
		protected System.Web.UI.WebControls.Repeater rptrEventGroups;
		protected System.Web.UI.WebControls.Panel pnlEnabled;

		/// <summary>
		///		Synchronization Map being viewed
		/// </summary>
		protected ReplicationMap _replicationMap;

		/// <summary>
		/// Groups last assigned through SupportedEventGroups; loadEvents reads their Enabled flags,
		/// so this must be set before loadEvents runs.
		/// </summary>
		protected EventGroup[] _supportedEventGroups;

		/// <summary>
		///		Hash table containing one item per event group added to this control.  Used to 
		///		keep track of the controls associated with each event group.
		/// </summary>
		protected Hashtable _eventGroupsItems = new Hashtable();
        #endregion

        #region Private Variables
        private bool _enabled = true;
        #endregion

        #region Public Properties
        /// <summary>
        /// Setting this passes the flag straight to the panel around the repeater, so the whole
        /// picker is enabled or greyed out in one step.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                pnlEnabled.Enabled = _enabled;
            }
        }
        #endregion

        #region Private Methods
        #region Page Event Handlers
        private void Page_Load(object sender, EventArgs e)
		{
            // On a postback where SupportedEventGroups is not set again, this is the only place
            // the group table is filled.
            prepareEventGroups();
		}
        #endregion

        private void prepareEventGroups()
        {
            // Cleared first because the setter calls this again after rebinding; otherwise
            // Hashtable.Add would meet keys already present and throw.
            _eventGroupsItems.Clear();
            foreach (RepeaterItem ri in rptrEventGroups.Items)
            {
                TextBox txtEventGroupID = (TextBox)ri.FindControl("txtEventGroupID");
                ListBox lbEvents = (ListBox)ri.FindControl("lbEvents");
                CheckBox chkSelected = (CheckBox)ri.FindControl("chkSelected");
                Button btnAdvanced = (Button)ri.FindControl("btnAdvanced");
                LinkButton btnSelectAll = (LinkButton)ri.FindControl("btnSelectAll");
                LinkButton btnClearAll = (LinkButton)ri.FindControl("btnClearAll");

                // Items without an ID text are left out. The text must parse as a GUID or the
                // constructor throws, and each ID may appear only once because Hashtable.Add
                // rejects a repeated key.
                if (txtEventGroupID != null && txtEventGroupID.Text != String.Empty)
                {
                    EventGrouping eg;
                    eg.EventGroupID = new Guid(txtEventGroupID.Text);
                    eg.chkSelected = chkSelected;
                    eg.lbEvents = lbEvents;
                    eg.btnAdvanced = btnAdvanced;
                    eg.btnSelectAll = btnSelectAll;
                    eg.btnClearAll = btnClearAll;
                    // Keyed by the text that the binding handler wrote with Guid.ToString(), so
                    // the lookup in loadEvents, which uses the same default format, finds it.
                    _eventGroupsItems.Add(txtEventGroupID.Text, eg);                    
                }
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Created lazily on first use and then kept for this control's lifetime; the binding
        /// handler reads the event list and the license through it for every repeater item.
        /// </summary>
        public Replicator Replicator
		{
			get
			{
				if(_replicator == null )
				{
					_replicator = new Replicator();
				}
				return _replicator;
			}
		}

		public EventGroup[] SupportedEventGroups
		{
			get
			{
				return _supportedEventGroups;
			}
			set
			{
				_supportedEventGroups = value;
				// Binding fires the item handler for each group, which fills that group's list box
				// and ID text box. prepareEventGroups must run after it so the table points at the
				// new items.
				rptrEventGroups.DataSource = _supportedEventGroups;
				rptrEventGroups.DataBind();
                prepareEventGroups();
			}
		}

		/// <summary>
		/// Chooses whether the binding handler keeps capturable or queueable events. It is read
		/// only during binding, so a later change has no effect until SupportedEventGroups is set
		/// again.
		/// </summary>
		public ReplicatorGroupEventsType GroupEventsType
		{
			get
			{
				return _replicatorGroupEventsType;
			}
			set
			{
				_replicatorGroupEventsType = value;
			}
		}

		private Replicator _replicator;
		private ReplicatorGroupEventsType _replicatorGroupEventsType;

		/// <summary>
		/// Treated as bit flags and ANDed with each event's PackageFormats; an event is kept if
		/// they share any bit, e.g. a format of 1|4 accepts an event marked 4.
		/// </summary>
		public Brabefen.Replicator.Interfaces.PackageFormat PackageFileFormat
		{
			get
			{
				return _packageFileFormat;
			}
			set
			{
				_packageFileFormat = value;
			}
		}

		private Brabefen.Replicator.Interfaces.PackageFormat _packageFileFormat;
		#endregion

		#region Public Methods

		#region Helper Functions
		/// <summary>
		/// Marks the map's saved events as selected in their group's list box. It then picks a view
		/// for each group from how many listed events ended up selected, and finally hides groups
		/// whose list is empty.
		/// </summary>
		public void loadEvents(ReplicationMapEventCollection Events)
		{
			foreach (ReplicationMapEvent re in Events)
			{
				try
				{
					// A group missing from the table, or an event not listed in its box, throws
					// here or on li.Selected; the empty catch swallows this, so such saved events
					// are silently skipped.
					ListItem li = ((EventGrouping)_eventGroupsItems[re.EventGroupID.ToString()]).lbEvents.Items.FindByValue(re.EventID.ToString());

					// The item ends up selected unless a supported group with the event's group ID
					// is disabled, in which case it is cleared and the loop stops. With no
					// supported groups, the item keeps its current state.
					for (int loop = 0; loop < _supportedEventGroups.Length;loop++)
					{
						if (re.EventGroupID == _supportedEventGroups[loop].EventGroupID && !_supportedEventGroups[loop].Enabled)
						{
							li.Selected = false;
							break;
						}
						else
						{
							li.Selected = true;
						}
					}
				}
				catch{};
			}

			foreach (EventGrouping eg in _eventGroupsItems.Values)
            {
                int nSelected = 0;

                foreach (ListItem li in eg.lbEvents.Items)
                {
                    if (li.Selected)
                        nSelected++;
                }
                // Zero selected clears the checkbox, which also covers a group with no listed
                // events, and all selected checks it. A mix, e.g. 2 of 3, cannot be shown by one
                // checkbox, so the group switches to the expanded list with its Select all and
                // Clear all links.
                if (nSelected == 0)
                {
                    eg.chkSelected.Checked = false;                    
                }
                else if (nSelected == eg.lbEvents.Items.Count)
                {
                    eg.chkSelected.Checked = true;
                }
                else
                {
                    eg.btnAdvanced.Visible = false;
                    eg.chkSelected.Visible = false;
                    eg.lbEvents.Visible = true;
                    eg.btnSelectAll.Visible = true;
                    eg.btnClearAll.Visible = true;
                }
            }

            foreach (RepeaterItem ri in rptrEventGroups.Items)
            {
                ListBox lb = (ListBox) ri.FindControl("lbEvents");
                // Groups left with no event after filtering are hidden entirely rather than shown
                // as an empty list.
                if (lb.Items.Count < 1)
                {
                    ri.Visible = false;
                 }                        
            }
		}
		
		/// <summary>
		/// Collects only the integer event IDs, without their group IDs. A group still showing its
		/// checkbox contributes all its listed events or none, while an expanded group contributes
		/// each selected item.
		/// </summary>
		public void saveEvents(out ArrayList Events)
		{
			Events = new ArrayList();

            foreach (EventGrouping eg in _eventGroupsItems.Values)
            {
                ListItemCollection events = eg.lbEvents.Items;
                foreach (ListItem li in events)
                {
                    bool selected = false;

                    if (eg.chkSelected.Visible)
                    {
                        if (eg.chkSelected.Checked)
                            selected = true;
                    }
                    else if (li.Selected)
                        selected = true;

                    if (selected)
                    {
                        Events.Add(Convert.ToInt32(li.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Brings a map event collection in line with the picker and reports whether this call's
        /// per-item pass added or removed anything. A read-only collection is left untouched and
        /// yields false.
        /// </summary>
        public bool saveEvents(ReplicationMapEventCollection Events)
		{
			bool modified = false;

			if (!Events.ReadOnly)
			{
                foreach (EventGrouping eg in _eventGroupsItems.Values)
                {
                    ListItemCollection events = eg.lbEvents.Items;
                    // In a group with no listed events, because binding filtered all of them out,
                    // every event of that group found in the replicator's full list is removed
                    // from the collection.
                    if (events.Count == 0)
                    {
                        List<ReplicatorEvent> theseEvents = this.Replicator.ReplicatorEventsList.GetEventsByGroupID(eg.EventGroupID);
                        if (theseEvents != null)
                        {
                            foreach (ReplicatorEvent e in theseEvents)
                            {
                                if (Events.Contains(eg.EventGroupID, e.EventID))
                                {
                                    Events.Remove(eg.EventGroupID, e.EventID);
                                }
                            }
                        }
                        continue;
                    }

                    foreach (ListItem li in events)
                    {
                        bool checkedState = false;

                        // Same rule as the other overload: a visible checkbox decides for the
                        // whole group, otherwise each item's own selection counts.
                        if (eg.chkSelected.Visible)
                        {
                            if (eg.chkSelected.Checked)
                                checkedState = true;
                        }
                        else if (li.Selected)
                            checkedState = true;

                        // Only missing events are added and only present ones removed, so a
                        // collection that already matches the picker returns false.
                        bool eventAdded = Events.Contains(eg.EventGroupID, Convert.ToInt32(li.Value));

                        if (checkedState)
                        {
                            if (!eventAdded)
                            {
                                Events.Add(eg.EventGroupID, Convert.ToInt32(li.Value));
                                modified = true;
                            }
                        }
                        else
                        {
                            if (eventAdded)
                            {
                                Events.Remove(eg.EventGroupID, Convert.ToInt32(li.Value));
                                modified = true;
                            }
                        }
                    }
                }
			}

			return modified;
		}
		#endregion

		#region Code Behind Functions
		#region Web Form Designer generated code
		/// <summary>
		/// Wires the repeater and Load handlers during Init, so they are attached before this
		/// request's binding or Load event.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.rptrEventGroups.ItemDataBound += new System.Web.UI.WebControls.RepeaterItemEventHandler(this.rptrEventGroups_DataBinding);
            this.rptrEventGroups.ItemCommand += new System.Web.UI.WebControls.RepeaterCommandEventHandler(this.rptrEventGroups_ItemCommand);
			this.Load += new System.EventHandler(this.Page_Load);

        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Handles the buttons inside each repeater item. The command name picks the action, and
        /// any name other than ADVANCED or SELECTALL clears the list's selection.
        /// </summary>
        private void rptrEventGroups_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            ListBox EventGroupEventsListBox = (ListBox)e.Item.FindControl("lbEvents");
            if (e.CommandName == "ADVANCED")
            {                
                // Show list box and switch button text around.
                if (EventGroupEventsListBox != null)
                {
                    EventGroupEventsListBox.Visible = true;
                    Button btnAdvanced = (Button)e.Item.FindControl("btnAdvanced");
                    CheckBox chkSelected = (CheckBox)e.Item.FindControl("chkSelected");
                    LinkButton btnSelectAll = (LinkButton)e.Item.FindControl("btnSelectAll");
                    LinkButton btnClearAll = (LinkButton)e.Item.FindControl("btnClearAll");
                    btnAdvanced.Visible = false;
                    chkSelected.Visible = false;
                    // Unchecked as well as hidden; once it is hidden, the save methods ignore it,
                    // so from then on the list's item selection alone decides what is saved.
                    chkSelected.Checked = false;
                    btnSelectAll.Visible = true;
                    btnClearAll.Visible = true;
                }
            }
            else
            {
                if (e.CommandName == "SELECTALL")
                {
                    foreach (ListItem li in EventGroupEventsListBox.Items)
                    {
                        li.Selected = true;
                    }
                }
                else
                {                  
                    EventGroupEventsListBox.ClearSelection();
                }
            }
        }

		/// <summary>
		/// Runs once per repeater item on ItemDataBound. It copies the group's ID into the item's
		/// ID text box and fills the list box with those events of the group that pass the filters.
		/// </summary>
		private void rptrEventGroups_DataBinding(object sender, RepeaterItemEventArgs e)
		{
			EventGroup EventGroup = (EventGroup)e.Item.DataItem;
			TextBox txtEventGroupID = (TextBox)e.Item.FindControl("txtEventGroupID");
            Button btnAdvanced = (Button)e.Item.FindControl("btnAdvanced");
            CheckBox chkSelected = (CheckBox)e.Item.FindControl("chkSelected");
            ListBox EventGroupEventsListBox = (ListBox)e.Item.FindControl("lbEvents");

			// Items without a data item, such as a header or footer, are skipped.
			if (EventGroup != null)
			{
                // A disabled group still lists its events, but its checkbox and Advanced button
                // cannot be used; this matches loadEvents clearing selections for disabled groups.
                if (!EventGroup.Enabled)
                {
                    chkSelected.Enabled = false;
                    btnAdvanced.Enabled = false;
                }

				txtEventGroupID.Text = EventGroup.EventGroupID.ToString();
				
				foreach (ReplicatorEvent e2 in this.Replicator.ReplicatorEventsList)
				{
					if ((PackageFileFormat & e2.PackageFormats) != 0)
					{
                        // Exactly one of these must hold: with CAPTURABLE an event needs
                        // Capturable, with QUEUEABLE it needs Queueable. The event must also be
                        // visible and licensed.
                        bool mandatoryEvent = this.GroupEventsType == ReplicatorGroupEventsType.CAPTURABLE && e2.Capturable;
                        bool userSelectableEvent = this.GroupEventsType == ReplicatorGroupEventsType.QUEUEABLE && e2.Queueable;

                        // The license clause reduces to "hooks mode allowed, or the event does not
                        // require hooks". For example, without that feature an event with
                        // RequiresHooks set is left out.
                        bool addEvent = (mandatoryEvent ^ userSelectableEvent) && e2.Visible && e2.Licensed
                                    && (((LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowDatabaseHooksMode) ||
                                        (!((LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowDatabaseHooksMode) && !e2.RequiresHooks));

                        if (e2.EventGroupID == EventGroup.EventGroupID && addEvent)
						{
							ListItem li = new ListItem(e2.EventDescription, e2.EventID.ToString());
							EventGroupEventsListBox.Items.Add(li);
                        }
					}
				}				
			}
		}
        #endregion
        #endregion
        #endregion

        #region Inner-Class Definitions
        /// <summary>
        /// Holds the controls of one repeater item. Being a struct, it is boxed in the table and
        /// copied on each read, and its fields still refer to the live controls.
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
        #endregion
    }
}
