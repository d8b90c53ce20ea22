using System;
using Lorvevex.Common;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public abstract class ServerBase : IJob
    {
        /// <summary>
        /// Not serialized, so a deserialized job starts with a null server and looks it up again
        /// from the URL on first use.
        /// </summary>
        [NonSerialized]
        private PublishServer _publishServer;

        [NonSerialized]
        private Server _server;

        protected string _url;

        protected string _serverName;

        protected string _connectionName;

        /// <summary>
        /// Get the name of the Job.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Get a description of the Job.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Declare IJob Empty Constructur
        /// </summary>
        public ServerBase()
        { }

        /// <summary>
        /// This is a common function to restrict some activities based on the SKU. 
        /// License features would determine false if the Edition is incorrect
        /// </summary>
        protected bool isValidEdtion
        {
            get
            {
                // Starts true and turns false only when the license lacks the site migration
                // feature.
                bool valid = true;

                // The instance is disposed here, so nothing from this license check is cached for
                // later calls.
                using (Replicator rep = new Replicator())
                {
                    if (!rep.License.IsEnabledFeature(LicenseFeatureType.SPSiteMigration))
                    {
                        valid = false;
                        // Printed on every read that fails, because this class keeps no flag to
                        // show the warning only once.
                        Console.WriteLine(Environment.NewLine + ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
                    }
                }
                return valid;
            }
        }
        /// <summary>
        /// Information about the arguments that this Job takes.
        /// </summary>
        public virtual string Help
        {
            get
            {
                string help = "Arguments:" + Environment.NewLine;
                help += "\t\t-Url <Url>" + Environment.NewLine;
                help += "\t\t-Connection <Connection Name>" + Environment.NewLine;
                return help;
            }
        }

        /// <summary>
        /// Return the server for the given url.
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                // Looked up once from _url and cached, so a later change to Url does not move an
                // already resolved server.
                if (_publishServer == null)
                {
                    // This instance is not disposed, unlike the one in the license check.
                    Replicator rep = new Replicator();

                    _publishServer = rep.PublishServers.GetPublishServerByURL(_url);
                }

                return _publishServer;
            }
        }

        /// <summary>
        /// Return the Connection for the given url.
        /// </summary>
        public Server Server
        {
            get
            {
                if (_server == null)
                {
                    // Uses the -Connection argument, falling back to _serverName when it is unset.
                    _server = PublishServer.Servers.GetServerByName(_connectionName ?? _serverName);
                }

                return _server;
            }
        }

        /// <summary>
        /// Url for the Job.
        /// </summary>
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }

        /// <summary>
        /// ServerName for the job
        /// </summary>
        public string ServerName
        {
            get
            {
                return _serverName;
            }
            set
            {
                _serverName = value;
            }
        }

        /// <summary>
        /// Connection name for the job
        /// </summary>
        public string Connection
        {
            get
            {
                return _connectionName;
            }
            set
            {
                _connectionName = value;
            }
        }



        /// <summary>
        /// Return information to the user regarding what will happen when this job is executed.
        /// </summary>
        public virtual string PreExecuteStatus()
        {
            return string.Empty;
        }

        /// <summary>
        /// Preform the work that this Job is to do.
        /// </summary>
        public virtual void Execute()
        {
            // Only null is rejected here; an empty string passes and fails later in the lookups
            // that take the URL.
            if (_url == null)
            {
                throw new Exception("Url parameter is missing.");
            }
        }


        /// <summary>
        /// Return information to the user regarding what was just done by this Job.
        /// </summary>
        public virtual string PostExecuteStatus()
        {
            return string.Empty;
        }


        /// <summary>
        /// Gets/sets the output logging interface for this Job
        /// </summary>
        public IOutput Output { get; set; }
    }
}
