/*
 * Web user control that lists replication queue items, either for the whole publish server or for
 * one chosen server, filtered by state, status, direction, map name and queue set name. Refresh
 * reads the filter controls and passes them to bindQueueItems, which sets them on a
 * FilteredReplicationQueue bound to the grid. The clear buttons and the grid's Delete command act
 * on queue items and then call Refresh. Reset takes two steps: btnReset_Click stores a pending
 * marker in ViewState and shows a msgBox confirm, and Page_Load on the next postback runs
 * resetQueues only if the hidden form fields and that marker agree.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator.CentralAdmin
{
	public class MonitorReplication_UC : ReplicatorUserControl
	{
		protected System.Web.UI.WebControls.ImageButton btnPerformFullRep;
		protected System.Web.UI.WebControls.Label LabelMessage;
		protected System.Web.UI.WebControls.Label LabelErrorMessage;
		protected System.Web.UI.WebControls.ValidationSummary ValSummary;
		protected System.Web.UI.WebControls.LinkButton btnClearCompleted;
		protected System.Web.UI.WebControls.LinkButton btnClearAll;
		protected System.Web.UI.WebControls.LinkButton btnReset;
		protected System.Web.UI.WebControls.DataGrid dgReplicatedPackages;
		protected System.Web.UI.WebControls.DataGrid DgContentDatabases;
		protected System.Web.UI.WebControls.CustomValidator CustomValidator1;
		protected System.Web.UI.HtmlControls.HtmlAnchor LinkAddServer;
		protected System.Web.UI.WebControls.DataGrid DataGrid1;
		protected System.Web.UI.WebControls.Button btnRefresh;
		protected System.Web.UI.WebControls.Button btnBottomRefresh;
		protected System.Web.UI.WebControls.DropDownList lbServers;
		protected System.Web.UI.WebControls.DropDownList lbServerStatus;
		protected System.Web.UI.WebControls.DropDownList lbServerState;
		protected System.Web.UI.WebControls.DropDownList lbServerDirection;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtQueueSetName;
		/// <summary>
		/// Assigned through SetMsgBox; btnReset_Click calls confirm on it, so it must be non-null
		/// when that handler runs.
		/// </summary>
		protected msgBox mbConfirm;

		public MonitorReplication_UC() : base(WebType.CentralAdmin)
		{
		}

		public void SetMsgBox(msgBox confirmBox)
		{
			this.mbConfirm = confirmBox;
		}


		/// <summary>
		/// Identifies which confirmation a postback answers; the member name is sent to the browser
		/// as the MessageBoxType field and parsed back in Page_Load.
		/// </summary>
		enum MessageBoxes
		{
			Invalid=-1,
			ConfirmReset
		}

		#region Page Load
			protected override void Page_Load(object sender, System.EventArgs e)
			{
				base.Page_Load (sender, e);

				// Stays -1 when the query value is absent or not a number, because the conversion
				// error is swallowed.
				int ServerID = -1;
				try
				{
					string sServerID = Request["ServerID"];
					if(sServerID!=null)
					{
						ServerID = Convert.ToInt32(sServerID);
					}
				}
				catch
				{

				}


				if(!IsPostBack)
				{
					//server list	
					this.lbServers.DataSource = this.PublishServer.Servers;
					this.lbServers.DataTextField = "Name";
					this.lbServers.DataValueField = "ServerID";
					this.lbServers.DataBind();

					populateSortedDropDowns();

					SetDgReplicatedPackages();
					this.DataBind();

					// The (ALL) entry is inserted after the DataBind calls, because binding clears
					// the list's items; its value -1 makes bindQueueItems and getFilteredQueue use
					// the publish server's combined queue.
					ListItem s = new ListItem(ResourceText.GetString("(ALL)"), "-1");
					this.lbServers.Items.Insert(0, s);

					if(this.lbServers.Items.Count > 0)
					{
						if (ServerID == -1)
						{
							ServerID = Convert.ToInt32(this.lbServers.SelectedValue);
						}
						else
						{
							// A server ID from the query string selects that server, sets
							// direction to Both (index 2) and binds the grid at once.
							this.lbServers.SelectedValue = ServerID.ToString();
							this.lbServerDirection.SelectedIndex = 2;
							btnRefresh_Click(null,null);
						}
					}
				}
				else//postback
				{
					MessageBoxes callerID = MessageBoxes.Invalid;
					msgBox.Results result = msgBox.Results.Cancel;
					try
					{
						// Both fields come from the hidden inputs written by msgBox.confirm; on an
						// ordinary postback they are missing, Enum.Parse throws, and the defaults
						// Invalid and Cancel remain.
						callerID = (MessageBoxes) System.Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
						result = 
							(msgBox.Results) System.Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
					} 
					catch 
					{
					}

					// The marker is read and removed on every postback, so a confirmation counts
					// only on the postback right after btnReset_Click stored it.
					string pendingBox = ViewState["PendingMessageBox"] as string;
					ViewState.Remove("PendingMessageBox");
					
					// All three must agree: the user pressed OK, the box answered is ConfirmReset,
					// and this control asked for it.
					if( (result == msgBox.Results.OK)&&(callerID == MessageBoxes.ConfirmReset)
						&&(pendingBox == MessageBoxes.ConfirmReset.ToString()))
					{
						resetQueues();
					}


				}
			}


		/// <summary>
		/// Keys are localized texts and values are enum member names, so each SortedList orders its
		/// list alphabetically by displayed text; two members with the same localized text would
		/// make Add throw.
		/// </summary>
		private void populateSortedDropDowns()
		{

			IDictionary statusProperties = new SortedList();
			IDictionary stateProperties = new SortedList();

			string[] statusNames = System.Enum.GetNames( typeof( ReplicationQueueItemStatus ) );
			string[] stateNames = System.Enum.GetNames( typeof( ReplicationQueueItemState ) );

			Array statusValues = System.Enum.GetValues( typeof( ReplicationQueueItemStatus ) );
			Array stateValues = System.Enum.GetValues( typeof( ReplicationQueueItemState ) );


			for(int i=0; i<statusNames.Length; i++)
			{
				// The resource key is ENUM_STATUS_ plus the upper-cased member name; the item
				// value is the plain name, which Refresh parses back with Enum.Parse.
				statusProperties.Add( ResourceText.GetString("ENUM_STATUS_"+statusValues.GetValue(i).ToString().ToUpper()), statusNames[i]);
			}

			for(int i=0; i<stateNames.Length; i++)
			{
				stateProperties.Add( ResourceText.GetString("ENUM_STATE_"+stateValues.GetValue(i).ToString().ToUpper()), stateNames[i]);
			}

			this.lbServerStatus.DataSource = statusProperties;
			this.lbServerStatus.DataValueField = "value";
			this.lbServerStatus.DataTextField = "key";
			this.lbServerStatus.DataBind();

			this.lbServerState.DataSource = stateProperties;
			this.lbServerState.DataValueField = "value";
			this.lbServerState.DataTextField = "key";
			this.lbServerState.DataBind();



			// Entries are added in the fixed order Inbound, Outbound, Both, so index 2, used here
			// and in Page_Load, means Both.
			ListItem li = new ListItem();
			li.Value = ReplicationDirection.Inbound.ToString();
			li.Text = ResourceText.GetString("ENUM_DIRECTION_INBOUND");
			this.lbServerDirection.Items.Add(li);

			ListItem li2 = new ListItem();
			li2.Value = ReplicationDirection.Outbound.ToString();
			li2.Text = ResourceText.GetString("ENUM_DIRECTION_OUTBOUND");
			this.lbServerDirection.Items.Add(li2);

			ListItem li3 = new ListItem();
			li3.Value = ReplicationDirection.Both.ToString();
			li3.Text = ResourceText.GetString("ENUM_DIRECTION_BOTH");
			this.lbServerDirection.Items.Add(li3);

			this.lbServerDirection.SelectedIndex = 2;
			this.lbServerDirection.DataBind();

		}


		/// <summary>
		/// A ServerID above -1 is looked up in PublishServer.Servers, and -1 selects the combined
		/// queue; the filters are set as properties on the queue before it becomes the grid's data
		/// source.
		/// </summary>
		protected void bindQueueItems(int ServerID, 
			ReplicationQueueItemState serverState, 
			ReplicationQueueItemStatus serverStatus, 
			ReplicationDirection serverDirection,
			string mapName,
			string QueueSetName)
		{
			FilteredReplicationQueue queue = null;
			

			if(ServerID > -1)
			{
				queue = this.PublishServer.Servers[ServerID].FilteredReplicationQueue;
			}
			else
			{
				queue = this.PublishServer.FilteredReplicationQueue;
			}
			queue.ReplicationQueueItemState = serverState;
			queue.ReplicationQueueItemStatus = serverStatus;
			queue.ReplicationDirection = serverDirection;
			queue.MapName = mapName;
			queue.QueueSetName = QueueSetName;

			dgReplicatedPackages.DataSource = queue;
			dgReplicatedPackages.DataBind();


		}



		#endregion

		#region OnInit
			/// <summary>
			/// Raises OnInit event
			/// </summary>
			/// <param name="e"></param>
			protected override void OnInit(EventArgs e)
			{
				InitializeComponent();
				base.OnInit(e);
			}

			/// <summary>
			///		Required method for Designer support - do not modify
			///		the contents of this method with the code editor.
			/// </summary>
			private void InitializeComponent()
			{
				this.lbServers.SelectedIndexChanged += new System.EventHandler(this.lbServers_SelectedIndexChanged);
				this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
				this.btnBottomRefresh.Click +=new EventHandler(btnRefresh_Click);
				this.btnClearCompleted.Click += new System.EventHandler(this.btnClearCompleted_Click);
				this.btnClearAll.Click += new System.EventHandler(this.btnClearAll_Click);
				this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
				this.dgReplicatedPackages.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.dgReplicatedPackages_ItemCommand);
				this.dgReplicatedPackages.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgReplicatedPackages_PageIndexChanged);
				this.dgReplicatedPackages.SortCommand += new System.Web.UI.WebControls.DataGridSortCommandEventHandler(this.dgReplicatedPackages_SortCommand);
				this.Unload += new System.EventHandler(this.Page_Unload);
				this.Load += new System.EventHandler(this.Page_Load);
				this.Error += new System.EventHandler(this.Page_Error);
			}
		#endregion

		#region Functions
		/// <summary>
		/// Sets the text of the headers
		/// </summary>
		protected void SetDgReplicatedPackages()
		{

			// Column 0 gets no header here; dgReplicatedPackages_ItemCommand reads the item GUID
			// from Cells[0] and the direction from Cells[1], so column order must stay in step
			// with that handler.
			this.dgReplicatedPackages.Columns[1].HeaderText = ResourceText.GetString("DIRECTION_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[2].HeaderText = ResourceText.GetString("CONNECTION",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[3].HeaderText = ResourceText.GetString("MAP_NAME_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[4].HeaderText = ResourceText.GetString("STATE_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[5].HeaderText = ResourceText.GetString("STATUS_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[6].HeaderText = ResourceText.GetString("STATUS_MSG_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[7].HeaderText = ResourceText.GetString("STATUS_DATE_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			this.dgReplicatedPackages.Columns[8].HeaderText = ResourceText.GetString("QUEUE_SET_NAME_WITH_HTML",new object[]{"<span class=ms-columntitle>","</span>"});
			
			((ButtonColumn)this.dgReplicatedPackages.Columns[9]).Text = ResourceText.GetString("DEL");
		}


		#endregion

		#region Events
		private void dgReplicatedPackages_SortCommand(object source, System.Web.UI.WebControls.DataGridSortCommandEventArgs e)
		{
		}

		private void btnClearCompleted_Click(object sender, System.EventArgs e)
		{
			FilteredReplicationQueue queue = null;
			// getFilteredQueue picks the queue for the selected server and already calls Refresh
			// once; the second Refresh shows the result after clearing.
			queue = getFilteredQueue(queue);
			queue.ClearCompletedPackages();
			Refresh();

		}

		private void btnClearAll_Click(object sender, System.EventArgs e)
		{
			FilteredReplicationQueue queue = null;
			queue = getFilteredQueue(queue);
			// Only error packages are removed from the selected queue, not every package.
			queue.ClearErrorPackages();
			Refresh();

		}

		/// <summary>
		/// Called only from Page_Load after a confirmed reset; it clears every item of the queue
		/// for the server selected at that time.
		/// </summary>
		private void resetQueues()
		{
			FilteredReplicationQueue queue = null;
			queue = getFilteredQueue(queue);
			queue.Clear();
			Refresh();

		}

		/// <summary>
		/// The incoming argument is overwritten; only lbServers decides the queue, with -1 meaning
		/// (ALL).
		/// </summary>
		private FilteredReplicationQueue getFilteredQueue(FilteredReplicationQueue filteredQueue)
		{
			string selectedServer = this.lbServers.SelectedValue;

			if(Convert.ToInt32(selectedServer)==-1)
			{
				filteredQueue = this.PublishServer.FilteredReplicationQueue;
			}
			else
			{
				filteredQueue = this.PublishServer.Servers[Convert.ToInt32(selectedServer)].FilteredReplicationQueue;
			}
			
			// Rebinds the grid with the current filters before the caller acts on the queue.
			Refresh();

			return filteredQueue;

		}


		private void btnReset_Click(object sender, System.EventArgs e)
		{
			// Only sets up the prompt; the reset runs in Page_Load on the postback that the
			// confirm script submits when OK is pressed, and Cancel submits nothing.
			ViewState["PendingMessageBox"] = MessageBoxes.ConfirmReset.ToString();
			mbConfirm.confirm(ResourceText.GetString("CONFIRM_QUEUES_RESET"), MessageBoxes.ConfirmReset.ToString() );
		}


		private void dgReplicatedPackages_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
			if (e.CommandName == "Delete")
			{
				// Any direction text other than the Outbound name is looked up as inbound.
				string direction  = e.Item.Cells[1].Text;

				Guid ReplicationQueueID = new Guid( e.Item.Cells[0].Text );


				// Any failure in the lookup or in Delete, including a null item, is swallowed and
				// the grid is simply rebound.
				try
				{
					ReplicationQueueItem repQueueItem = null;

					if (direction == ReplicationDirection.Outbound.ToString())
					{
						repQueueItem = PublishServer.ReplicationQueue.GetOutBoundReplicationQueueItemByID(ReplicationQueueID);
					}
					else
					{
						repQueueItem = PublishServer.ReplicationQueue.GetInBoundReplicationQueueItemByID(ReplicationQueueID);
					}
					repQueueItem.Delete();

				}
				catch
				{
					//do nothing
				}

			}
			// Runs for every grid command, not only Delete.
			Refresh();
		}

		private void btnRefresh_Click(object sender, EventArgs e) 
		{
			Refresh();
		}
		private void Refresh()
		{
			string Server = this.lbServers.SelectedValue.ToString();
			// Enum.Parse expects member names, which populateSortedDropDowns stored as the item
			// values.
			ReplicationQueueItemState state = (ReplicationQueueItemState) Enum.Parse(typeof (ReplicationQueueItemState), this.lbServerState.SelectedValue);
			ReplicationQueueItemStatus status = (ReplicationQueueItemStatus) Enum.Parse(typeof (ReplicationQueueItemStatus), this.lbServerStatus.SelectedValue);
			ReplicationDirection direction = (ReplicationDirection) Enum.Parse(typeof (ReplicationDirection), this.lbServerDirection.SelectedValue);

			// An empty value means lbServers has no items, and nothing is bound.
			if(Server.Length > 0)
			{
				bindQueueItems(Convert.ToInt32(Server), state, status, direction, this.txtName.Text, this.txtQueueSetName.Text);
			}

			
		}

		private void dgReplicatedPackages_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
		{
		}

		private void lbServers_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			Refresh();
		}


		#endregion



		
	}
}
