/*
 * One class serves both the enable and the disable alert replication commands, chosen once by the
 * constructor flag. That flag selects the wording of Description and its example command, and
 * whether Execute adds or removes events. Execute adds or removes the alert created, updated and
 * deleted event types in the WebEvents group of the map's selected events, then saves the map with
 * Map.Update. When the map inherits its parent's settings, Execute only prints a message and
 * changes nothing.
 */
using System;
using System.Collections.Generic;
using Lorvevex.Replicator;
using Lorvevex.Replicator.PerformanceCounters;

namespace Lorvevex.Replicator.Jobs
{
    using System;
    [Serializable()]
    public class EnableDisableAlertReplication : MapBase
    {
        /// <summary>
        /// Set only by the constructor, so a given instance always performs the same direction.
        /// </summary>
        private bool _enable; // true / false
        

        // Fields
		protected bool _onlySiteStructure;
		protected bool _onlyPresentation;
		protected bool _queueVersions;
		protected bool _clearList;
        protected bool _ignoreConflicts;
        protected bool _onlyMaps;
		protected String _listTitle = String.Empty;
		protected int _listItemID = int.MinValue;

        public EnableDisableAlertReplication(bool Enable)
        {
            _enable = Enable;
        }

		#region map members

		public override string Name
		{
			get
			{
                return "Enable or Disable Alert Replication";
			}
		}

		public override string Description
		{
			get
			{
				string result = "";
				// The first line of the description depends on the direction, e.g. an instance
				// built with true describes and shows EnableAlertReplication.
				if (this._enable)
				{
                    result = result + "Enable replication for alert events." + Environment.NewLine;
				}
				else
				{
                    result = result + "Disable replication for alert events" + Environment.NewLine;
				}
				
				result = result + "Url    - Enter a Url to a web application, site collection or a web site." + Environment.NewLine;
				result = result + "         Alerts for this Url and any child sites will be replicated." + Environment.NewLine;
				result = result + "Type   - Specify whether the Url is to a web application, site " + Environment.NewLine;
				result = result + "         collection or a web site. The default type is web site." + Environment.NewLine;
                result += Environment.NewLine;
				result = result + "Example:" + Environment.NewLine;
				if (this._enable)
				{
					result += "repadm -o EnableAlertReplication -Url http://corporateoffice -Type SiteCollection"; 
				}
				else
				{
					result += "repadm -o DisableAlertReplication -Url http://corporateoffice -Type SiteCollection"; 
				}
				return result;
			}
		}

		public override string Help
		{
			get
			{
				string result = "Arguments:"+ Environment.NewLine;
                result = result + "\t\t-Url <Site Url>" + Environment.NewLine;
                result = result + "\t\t-Type <WebApplication|SiteCollection|WebSite>" + Environment.NewLine;

				return result;
			}
		}

        #region Properties
		public bool OnlySiteStructure
		{
			get{return this._onlySiteStructure;}
			set{this._onlySiteStructure = value;}
		}

		public bool OnlyLookAndFeel
		{
			get{return this._onlyPresentation;}
			set{this._onlyPresentation = value;}
		}
		public bool OnlyMaps
		{
			get{return this._onlyMaps;}
			set{this._onlyMaps = value;}
		}

		public bool QueueVersions
		{
			get{return this._queueVersions;}
			set{this._queueVersions = value;}
		}

		public bool ClearList
		{
			get{return this._clearList;}
			set{this._clearList = value;}
		}

		public bool IgnoreConflicts
		{
			get{return this._ignoreConflicts;}
			set{this._ignoreConflicts = value;}
		}

		public String ListTitle
		{
			get{return this._listTitle;}
			set{this._listTitle = value;}
		}

		public int ListItemID
		{
			get{return this._listItemID;}
			set{this._listItemID = value;}
		}
        #endregion
        
        public override void Execute()
        {            
            // Events can only be edited on a map with its own settings; an inheriting map is left
            // untouched and nothing is saved.
            if (this.Map.InheritParentSettings == false)
            {
                if (_enable == true)
                {
                    // All three alert event types are switched together, so alert replication is
                    // always fully on or fully off for the map.
                    this.Map.SelectedEvents.Add(Lorvevex.Replicator.EventGroupIds.WebEvents, Lorvevex.Replicator.Events.EventTypeIds.AlertCreated);
                    this.Map.SelectedEvents.Add(Lorvevex.Replicator.EventGroupIds.WebEvents, Lorvevex.Replicator.Events.EventTypeIds.AlertUpdated);
                    this.Map.SelectedEvents.Add(Lorvevex.Replicator.EventGroupIds.WebEvents, Lorvevex.Replicator.Events.EventTypeIds.AlertDeleted);
                }
                else
                {
                    this.Map.SelectedEvents.Remove(Lorvevex.Replicator.EventGroupIds.WebEvents, Lorvevex.Replicator.Events.EventTypeIds.AlertCreated);
                    this.Map.SelectedEvents.Remove(Lorvevex.Replicator.EventGroupIds.WebEvents, Lorvevex.Replicator.Events.EventTypeIds.AlertUpdated);
                    this.Map.SelectedEvents.Remove(Lorvevex.Replicator.EventGroupIds.WebEvents, Lorvevex.Replicator.Events.EventTypeIds.AlertDeleted);
                }
                // Runs after either branch, so the edited event selection is persisted in both the
                // enable and the disable case.
                this.Map.Update();
                this.Output.WriteVerbose("Replication of alert events has been {0}", _enable ? "enabled" : "disabled");
            }
            else
            {
                // Written with Console.WriteLine rather than through Output, and no exception is
                // thrown, so the job ends without error.
                System.Console.WriteLine("Replication Map is currently inheriting events from parent, cannot add events. No changes have been made.");
            }
        }
        #endregion
    }
}
