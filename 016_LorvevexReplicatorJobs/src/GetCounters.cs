/*
 * Prints replication performance counter snapshots for the connections of the publish server found
 * by Url. It implements IJob directly, so it lazily creates and caches its own Replicator,
 * PublishServer and Server; these are NonSerialized and come back null after deserialization, to
 * be rebuilt on next access. Execute validates the account, Url and connection, prints the header
 * once, then dumps either the one snapshot type given by Type or every PerformanceCounterTypes
 * value. The dump covers the chosen server, or all servers of the publish server when none was
 * chosen.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.PerformanceCounters;

namespace Lorvevex.Replicator.Jobs
{
    using System;
    [Serializable()]
    public class GetCounters : IJob
    {
        /// <summary>
        /// Records that Type was assigned, so the enum's default value can be told apart from an
        /// explicit choice of that same value.
        /// </summary>
        private bool _typeSet = false;
        protected PerformanceCounterTypes _snapType;

        #region job variables
        [NonSerialized()]
        private Replicator _replicator;
        [NonSerialized()]
        private PublishServer _publishServer;
        protected string _url;
        [NonSerialized()]
        private Server _server;
        protected string _serverName = string.Empty;
        protected string _connectionName = string.Empty;
        #endregion

        public GetCounters()
        {
        }

		#region Map members
		public string Name
		{
			get
			{
                return "GetCounters";
			}
		}

		public string Description
		{
			get
			{
				string result = "Gets the current Replication Snap Counters." + Environment.NewLine + Environment.NewLine;
                result = result + "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
				result = result + "Connection            - Enter a name for the Connection." + Environment.NewLine;
				result = result + "Type                  - Snap Type: Current, Daily, Weekly, Custom. " + Environment.NewLine;
                result += Environment.NewLine;
				result = result + "Example:" + Environment.NewLine;
				result += "repadm -o GetCounters -Url http://localwebapplication -Connection ConnectionName1 -Type Current";
						
				return result;
			}
		}

		public string Help
		{
			get
			{
				string result = "Arguments:"+ Environment.NewLine;
                result = result + "\t\t-Url <Url>" + Environment.NewLine;
                result = result + "\t\t[-Connection <Connection Name>]" + Environment.NewLine;
                result = result + "\t\t[-Type <Current|Daily|Weekly|Custom>]" + Environment.NewLine;
 
				return result;
			}
		}
		#endregion

		
		#region Properties
		public string Type
		{
			get { return _snapType.ToString(); }
			// Parsing ignores case, so "daily" selects Daily; an unknown name throws from
			// Enum.Parse before _typeSet is set, leaving it false.
			set { _snapType = (PerformanceCounterTypes) Enum.Parse(typeof(PerformanceCounterTypes), value, true);
                _typeSet = true;
			}
		}

		public Replicator Replicator
		{
			get
			{
				if(this._replicator == null)
				{
					this._replicator = new Replicator();
				}
				return _replicator;
			}
		}

		public PublishServer PublishServer
		{
			get
			{
				if(this._publishServer == null)	
				{
					// Only a non-null result is cached; if the lookup returns null it is repeated
					// on each access.
					this._publishServer = this.Replicator.PublishServers.GetPublishServerByURL(_url);
				}

				return this._publishServer;
			}
		}

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

		public Server Server
		{
			get
			{
				// Connection and ServerName are exclusive; giving both makes the first read of
				// this getter throw, and giving neither leaves the result null so callers fall
				// back to all servers.
				if(this._server == null)
				{
					// both are being passed
					if (_serverName.Length > 0 && _connectionName.Length > 0)
					{
						throw new Exception("Cannot specify both Connection and ServerName arguments");
					}
				
					//using the connection - exact
					if (_connectionName.Length > 0)
					{
						this._server = this.PublishServer.Servers.GetServerByName(_connectionName);
					}
					else if (_serverName.Length > 0)
					{
						this._server = this.PublishServer.Servers.GetServerByName(_serverName);
					}

				}

				return this._server;

			}

		}
		public string ServerName
		{
			get{return this._serverName;}
			set{this._serverName = value;}
		}
		public string Connection
		{
			get{return this._connectionName;}
			set{this._connectionName = value;}
		}


		#endregion
		#region IJob members

		public void Execute()
		{
            if (!this.Replicator.IsSystemAccount)
			{
                throw new Exception("Current user does not have the required permissions. Please switch to the Application Pool Central Administration account and try again");
			}

			if((_url == null) || (_url.Length == 0))
			{
				throw new Exception ("Url parameter is missing.");
			}

			if(this.PublishServer == null)
			{
				throw new Exception ("Url parameter is invalid.");			
			}

			// Only an unresolved Connection is rejected here; an unresolved ServerName leaves
			// Server null, and Execute then reports every server.
			if (_connectionName.Length > 0 && this.Server == null)
			{
				throw new Exception ("Connection parameter is invalid.");
			}
			
			if (this._typeSet)
			{
                // One try covers every server, so the first failing dump ends the loop and prints
                // a single "No ... Snap Shot Available" line for the chosen type.
                try
                {
                    dumpPerformanceCounterDataHeader();

                    if (this.Server != null)
                    {
                        dumpPerformanceCounterData(this.Server, _snapType);
                    }
                    else
                    {
                        foreach (Server s in this.PublishServer.Servers)
                        {
                            dumpPerformanceCounterData(s, _snapType);
                        }
                    }
                }
                catch
                {
                    string snapType = _snapType.ToString();
                    System.Console.WriteLine(System.Environment.NewLine + "No " + snapType + " Snap Shot Available." + System.Environment.NewLine);
                }
			}
			else
			{
                dumpPerformanceCounterDataHeader();

				if(this.Server != null)
				{
					dumpServerPerformanceCounters(this.Server);
				}
				else
				{
					//use this.PublishServer - since it is a top level
					foreach (Server s in this.PublishServer.Servers)
					{
						dumpServerPerformanceCounters(s);
					}
				}
			}

		}

        /// <summary>
        /// Each snapshot type is dumped in its own try, so a missing type is reported and the
        /// remaining types are still printed, e.g. a missing Weekly still lets Custom follow.
        /// </summary>
        private void dumpServerPerformanceCounters(Server Server)
        {
            foreach (PerformanceCounterTypes s in Enum.GetValues(typeof(PerformanceCounterTypes)))
            {
                try
                {
                    dumpPerformanceCounterData(Server, s);
                }
                catch
                {
                    string snapType = s.ToString();
                    System.Console.WriteLine(System.Environment.NewLine + "No " + snapType + " Snap Shot Available." + System.Environment.NewLine);
                }
            }
        }

        private void dumpPerformanceCounterDataHeader()
        {
            Lorvevex.Replicator.PerformanceCounters.PerformanceCounter.DumpPerformanceCounterDataHeader();
        }

        private void dumpPerformanceCounterData(Server repServer, PerformanceCounterTypes PerformanceCounterType)
        {
            // A counter is identified by the server's ID, its publish server's ID and the snapshot
            // type.
            PerformanceCounter perfData = new PerformanceCounter(repServer.ServerID, repServer.PublishServer.ID, PerformanceCounterType);
            perfData.DumpPerformanceCounterData();
        }

        public string PreExecuteStatus()
        {
            return string.Empty;
        }

        public string PostExecuteStatus()
        {
            return string.Empty;
        }
        #endregion

        public Lorvevex.Replicator.IOutput Output
        {
            get;
            set;
        }
    }
}
