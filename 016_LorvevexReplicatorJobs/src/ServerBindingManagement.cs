/*
 * Two jobs work on the bindings between connections of a web application. ListServerBindings
 * prints the web application's URL and each connection's name, with the names of the connections
 * it is bound to indented under it. DeleteServerBinding removes the binding from the Connection's
 * server to the named bound connection and, unless NoDeleteBoth is set, the reverse binding as
 * well. Both resolve the bound connection by name through the publish server and cache it.
 */
using System;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable()]
    public class ListServerBindings : MapBase
    {
        public ListServerBindings()
            : base()
        {
        }

        /// <summary>
        /// The name of the job.
        /// </summary>
        public override string Name
        {
            get { return "List Connection Bindings"; }
        }

        /// <summary>
        /// The description of the job.
        /// </summary>
        public override string Description
        {
            get
            {
                string strHelp = "List the connection Bindings for the specified Web Application." + Environment.NewLine;
                strHelp = strHelp + "Url             - Enter a Url to a Web Application." + Environment.NewLine;

                strHelp += Environment.NewLine;
                strHelp = strHelp + "Example:" + Environment.NewLine;
                strHelp += @"repadm -o ListConnectionBindings -Url http://localwebapplication";                

                return strHelp;
            }
        }

        /// <summary>
        /// Detailed help on the build-in options for the job.
        /// </summary>
        public override string Help
        {
            get
            {
                string strHelp = "Arguments:" + Environment.NewLine;
                strHelp = strHelp + "\t-Url <Url>" + Environment.NewLine;

                return strHelp;
            }
        }

        /// <summary>
        /// Holds the bound connection's name as given; BoundConnectionServer turns it into a
        /// Server.
        /// </summary>
        protected string _boundConnectionName = string.Empty;
        /// <summary>
        /// Not serialized; rebuilt from the name on the first read after deserialization.
        /// </summary>
        [NonSerialized()]
        private Server _boundConnection = null;


        /// <summary>
        /// Name of the bound connection.
        /// </summary>
        public string BoundConnection
        {
            get
            {
                return this._boundConnectionName;
            }
            set { this._boundConnectionName = value; }
        }

        /// <summary>
        /// REplication server connection.
        /// </summary>
        public Server BoundConnectionServer
        {
            get
            {
                // Looked up only when a name is set and cached once found; an unmatched name
                // returns null and is looked up again on the next read.
                if (_boundConnection == null
                    && _boundConnectionName.Length > 0)
                {
                    this._boundConnection = this.PublishServer.Servers.GetServerByName(this._boundConnectionName);
                }
                return this._boundConnection;
            }
        }

        public override void Execute()
        {
            // base.Execute runs before the publish server is used.
            base.Execute();
            // Writes straight to the console rather than through the Output property.
            Console.WriteLine(String.Format("Web Application: {0}", this.PublishServer.Url));

            foreach (Server svr in this.PublishServer.Servers)
            {
                Console.WriteLine(String.Format("\tConnection: {0}", svr.Name));
                // Each connection is followed by tab-indented lines for its bindings; a connection
                // with no bindings prints only its own line.
                foreach (Server svrBinding in svr.ServerBindings)
                {
                    Console.WriteLine(String.Format("\t\t{0}", svrBinding.Name));
                }
            }
        }
    }

    [Serializable()]
    public class DeleteServerBinding : MapBase
    {
        /// <summary>
        /// When true, only the Connection side loses its binding.
        /// </summary>
        protected bool _noDeleteBoth = false;

        public DeleteServerBinding()
            : base()
        {
        }

        /// <summary>
        /// The name of the job.
        /// </summary>
        public override string Name
        {
            get { return "Delete Connection Binding"; }
        }

        /// <summary>
        /// The description of the job.
        /// </summary>
        public override string Description
        {
            get
            {
                string strHelp = "Deletes the binding for the outbound Connection of the specified Web Application." + Environment.NewLine;
                strHelp = strHelp + "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
                strHelp = strHelp + "Connection            - Name of Connection to add binding." + Environment.NewLine;
                strHelp = strHelp + "BoundConnection       - Name of bound Connection." + Environment.NewLine;
                strHelp = strHelp + "NoDeleteBoth          - Do not delete binding for both specified Web Applications." + Environment.NewLine;

                strHelp += Environment.NewLine;
                strHelp = strHelp + "Example:" + Environment.NewLine;
                strHelp += @"repadm -o DeleteConnectionBinding -Url http://localwebapplication";

                return strHelp;
            }
        }

        /// <summary>
        /// Detailed help on the build-in options for the job.
        /// </summary>
        public override string Help
        {
            get
            {
                string strHelp = "Arguments:" + Environment.NewLine;
                strHelp = strHelp + "\t-Url <Url>" + Environment.NewLine;
                strHelp = strHelp + "\t-Connection <Connection Name>" + Environment.NewLine;
                strHelp = strHelp + "\t-BoundConnection <Connection Name>" + Environment.NewLine;
                strHelp = strHelp + "\t[-NoDeleteBoth]" + Environment.NewLine;

                return strHelp;
            }
        }

        public bool NoDeleteBoth
        {
            get
            {
                return this._noDeleteBoth;
            }
            set { this._noDeleteBoth = value; }
        }

        /// <summary>
        /// Same name-and-cache pair as in ListServerBindings, resolved through this job's publish
        /// server.
        /// </summary>
        protected string _boundConnectionName = string.Empty;
        [NonSerialized()]
        private Server _boundConnection = null;


        /// <summary>
        /// Name of the bound connection.
        /// </summary>
        public string BoundConnection
        {
            get
            {
                return this._boundConnectionName;
            }
            set { this._boundConnectionName = value; }
        }

        /// <summary>
        /// REplication server connection.
        /// </summary>
        public Server BoundConnectionServer
        {
            get
            {
                if (_boundConnection == null
                    && _boundConnectionName.Length > 0)
                {
                    this._boundConnection = this.PublishServer.Servers.GetServerByName(this._boundConnectionName);
                }
                return this._boundConnection;
            }
        }


        /// <summary>
        /// Removes one or two bindings after checking the arguments.
        /// </summary>
        public override void Execute()
        {
            base.Execute();
            // Both checks come before any removal, so a missing argument leaves all bindings in
            // place.
            if (this.Server == null)
            {
                throw new Exception("Connection parameter is missing.");
            }
            if (string.IsNullOrEmpty(this.BoundConnection))
            {
                throw new Exception("BoundConnection parameter is missing.");
            }

            // Removes, from the Connection's server, its binding to the bound server.
            this.Server.ServerBindings.RemoveBinding(BoundConnectionServer);
            Output.WriteVerbose("Connection Binding deleted from {0}.", this.Server.Name);
            // By default the binding is removed on both sides, so neither connection keeps a
            // binding to the other.
            if (!this._noDeleteBoth)
            {
                // The bound server is read again through the caching property, so both removals
                // use the same Server object when the name was found.
                BoundConnectionServer.ServerBindings.RemoveBinding(this.Server);
                Output.WriteVerbose("Connection Binding deleted from {0}.", BoundConnectionServer.Name);
            }
        }
    }

}
