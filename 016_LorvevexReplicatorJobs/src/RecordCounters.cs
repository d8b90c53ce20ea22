/*
 * Records a Custom performance counter snapshot for one named connection of a web application, or
 * for every connection when no name is given. Url picks the publish server and Connection picks
 * the server, both resolved lazily and cached in non-serialized fields. Execute validates them in
 * order before writing any snapshot.
 */
using System;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator;
using System.ServiceProcess;
namespace Lorvevex.Replicator.Jobs
{
	[Serializable()]
	public class RecordCounters : IJob
	{
		public RecordCounters()
		{
		}

		/// <summary>
		/// The name of the job.
		/// </summary>
		public string Name
		{
			get{ return "RecordCounters";}
		}
		
		/// <summary>
		/// The description of the job.
		/// </summary>
		public string Description
		{
			get
			{
				string strHelp  = "Creates a new custom Counter." + Environment.NewLine  + Environment.NewLine;
                strHelp = strHelp + "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
				strHelp = strHelp + "Connection            - Enter a name for the Connection." + Environment.NewLine;

				strHelp += Environment.NewLine;
                strHelp = strHelp + "Example:" + Environment.NewLine;
                strHelp += @"repadm -o RecordCounters -Url http://localwebapplication -Connection ConnectionName1";

				return strHelp;
			}
		}
		
		/// <summary>
		/// Detailed help on the build-in options for the job.
		/// </summary>
		public string Help
		{
			get
			{
				string strHelp = "Arguments:" + Environment.NewLine;
                strHelp = strHelp + "\t\t-Url <Url>" + Environment.NewLine;
				strHelp = strHelp + "\t\t[-Connection <Connection Name>]" + Environment.NewLine;
   
				return strHelp;
			}
		}

		/// <summary>
		/// Not serialized, so after deserialization the getter creates a new Replicator on first
		/// use.
		/// </summary>
		[NonSerialized()]
		private Replicator _replicator = null;
		public Replicator Replicator
		{
			get
			{
				if (_replicator == null)
				{
					_replicator = new Replicator();
				}
				return _replicator;
			}
		}

		[NonSerialized()]
		private PublishServer _publishServer = null;
		/// <summary>
		/// Looked up by URL once and cached; a null result is not cached, so a later read tries the
		/// lookup again.
		/// </summary>
		public PublishServer PublishServer
		{
			get
			{
				if (_publishServer == null)
				{
                    _publishServer = Replicator.PublishServers.GetPublishServerByURL(this._url);
				}
				return _publishServer;
			}
		}

		protected string _url;

        public string Url
		{
			get 
			{ 
                return this._url;
			}
			set { this._url = value; }
		}

		[NonSerialized()]
		private Server _server = null;
        /// <summary>
        /// Resolved only when a connection name is set; with an empty name it stays null, and an
        /// unmatched name is looked up again on each read.
        /// </summary>
        public Server Server
        {
            get
            {
                if (_server == null && this._connectionName.Length > 0)
                {
                    _server = this.PublishServer.Servers.GetServerByName(this._connectionName);
                }
                return _server;
            }
        }

		
		protected string _connectionName = string.Empty;
		public string Connection
		{
			get 
			{ 
				return this._connectionName;
			}
			set { this._connectionName = value; }
		}


		/// <summary>
		/// The code to run the job.
		/// </summary>

		#region IJob Members
		public void Execute()
		{
            // The order matters: PublishServer is resolved only after Url is known to be present,
            // and Server only after PublishServer is known to exist, since Server reads
            // PublishServer.Servers.
            if (this._url == null || this._url.Length == 0)
            {
                throw new System.Exception("Url parameter is missing.");
            }
            if (this.PublishServer == null)
            {
                throw new System.Exception("Url parameter is invalid.");
            }

			// A name that matches no server stops the job before any snapshot is written.
			if (this._connectionName.Length > 0 && this.Server == null)
			{
				throw new System.Exception("Connection parameter is invalid.");
			}

			// Snapshots are taken for every connection when no name is given.
			if (this.Server == null || this._connectionName.Length == 0)
			{
                // After the checks above, this branch is reached only when no connection name was
                // given. For example, a web application with three connections gets three
                // snapshots, one per server.
                foreach (Server server in this.PublishServer.Servers)
                {
                    // Each snapshot is keyed by server id and publish server id, with type Custom.
                    PerformanceCounter.CreatePerformanceCounterSnapshot(this.Replicator, server.ServerID, this.PublishServer.ID, PerformanceCounterTypes.Custom);
                }
            }
            else
            {
                PerformanceCounter.CreatePerformanceCounterSnapshot(this.Replicator, this.Server.ServerID, this.PublishServer.ID, PerformanceCounterTypes.Custom);
            }
        }


		#endregion

		#region IJob Members

		/// <summary>
		/// No status text is printed before or after the run.
		/// </summary>
		public string PreExecuteStatus()
		{
			return string.Empty;
		}

		public string PostExecuteStatus()
		{
			return string.Empty;
		}

		/// <summary>
		/// The class that will be used for sending output to the console.
		/// </summary>
		public IOutput Output { get; set; }

		#endregion
	}
}
