/*
 * Adds connection bindings between the outbound connections of a publish server. Execute either
 * binds the given connection to every other connection with the same address (ignoring case) and
 * port, or binds it to the one connection named by BoundConnection. Unless NoBindBoth is set, each
 * binding is also added in the reverse direction. BoundConnectionServer looks up the named
 * connection on first use and caches it for later calls.
 */
using System;

using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class AddServerBinding : MapBase
    {
        #region Variables

        protected bool _bindMatching = false;
        protected bool _noBindBoth = false;

        protected string _boundConnectionName = String.Empty;
        /// <summary>
        /// The cached server object is not serialized. After deserialization the field is null, so
        /// the getter looks it up again from _boundConnectionName.
        /// </summary>
        [NonSerialized]
        private Server _boundConnection = null;

        #endregion

        #region Properties

        public AddServerBinding()
        {
        }
        public override string Name
        {
            get { return "Add Connection Binding"; }
        }

        public override string Description
        {
            get
            {
                string xDescription = "Binds two or more outbound Connections to the same Target Web Application." + Environment.NewLine;
                xDescription += "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
                xDescription += "Connection            - Enter the name of the Connection to add binding." + Environment.NewLine;
                xDescription += "BindMatching          - Bind all Connections with matching address and port." + Environment.NewLine;
                xDescription += "BoundConnection       - Enter the name of bound Connection." + Environment.NewLine;
                xDescription += "NoBindBoth            - Do not add the binding to both specified Connections." + Environment.NewLine;
                xDescription += Environment.NewLine;
                xDescription += "Example:" + Environment.NewLine;
                xDescription += "repadm -o AddConnectionBinding -Url http://localwebapplication -Connection 'Connection Name'";
                return xDescription;
            }
        }

        public override string Help
        {
            get
            {
                string xHelpText = "Arguments:" + Environment.NewLine;
                xHelpText += "\t-Url <Url>" + Environment.NewLine;
                xHelpText += "\t-Connection <Connection Name>" + Environment.NewLine;
                xHelpText += "\t[-BoundConnection <Connection Name>]" + Environment.NewLine;
                xHelpText += "\t[-NoBindBoth]" + Environment.NewLine;
                xHelpText += "\t[-BindMatching]" + Environment.NewLine;
                return xHelpText;
            }
        }

        /// <summary>
        /// Indicates whether or not to bind every connection with a matching address and port.
        /// </summary>
        public bool BindMatching
        {
            get { return this._bindMatching; }
            set { this._bindMatching = value; }
        }

        /// <summary>
        /// Indicates whether or not to bind the first connection to the second connection only or the first
        /// connection to the second and the second connection to the first connection.
        /// </summary>
        public bool NoBindBoth
        {
            get { return this._noBindBoth; }
            set { this._noBindBoth = value; }
        }

        /// <summary>
        /// A string representing the Connection to bind to. This string corresponds to a name
        /// of a connection.
        /// </summary>
        public string BoundConnection
        {
            get { return this._boundConnectionName; }
            set { this._boundConnectionName = value; }
        }

        /// <summary>
        /// The instance of the Bound Connection.
        /// </summary>
        public Server BoundConnectionServer
        {
            get
            {
                // The lookup runs once while a name is set, and an empty name leaves the result
                // null. Changing BoundConnection afterwards does not replace an already cached
                // server.
                if (_boundConnection == null && _boundConnectionName.Length > 0)
                {
                    _boundConnection = PublishServer.Servers.GetServerByName(_boundConnectionName);
                }

                return _boundConnection;
            }
        }
        #endregion

        #region Methods

        public override void Execute()
        {
            if (isValidEdtion)
            {
                base.Execute();

                if (Server == null)
                {
                    throw new Exception("Connection parameter is missing.");
                }

                // Matching mode and an explicit BoundConnection cannot be combined; supplying both
                // stops the job before any binding is made.
                if (BindMatching)
                {
                    if (!String.IsNullOrEmpty(BoundConnection))
                    {
                        throw new Exception("BoundConnection parameter not needed when binding m.");
                    }

                    foreach (Server server in PublishServer.Servers)
                    {
                        // A connection matches when its address is equal after upper-casing, its
                        // port is the same and its ServerID differs, which keeps a connection from
                        // binding to itself. For example, "host01":443 matches "HOST01":443.
                        if (server.Address.ToUpper() == Server.Address.ToUpper() && server.Port == Server.Port && server.ServerID != Server.ServerID)
                        {
                            // A failure on one connection is written out and skipped, so the loop
                            // goes on binding the remaining matches.
                            try
                            {
                                Server.ServerBindings.AddBinding(server);
                                Output.WriteVerbose("Connection Binding added for '{0}'.", server.Name);
                            }
                            catch (Exception exc)
                            {
                                Output.WriteVerbose(exc.Message);
                            }

                            // The reverse binding makes the matched connection point back to the
                            // given one. Its failures are also printed and skipped.
                            if (!_noBindBoth)
                            {
                                try
                                {
                                    server.ServerBindings.AddBinding(Server);
                                }
                                catch (Exception exc)
                                {
                                    Console.WriteLine(exc.Message);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without matching mode, a single named connection is required.
                    if (String.IsNullOrEmpty(BoundConnection))
                    {
                        throw new Exception("BoundConnection parameter is missing.");
                    }
                    // Unlike the matching loop, failures in this branch are not caught, so an
                    // error in either direction ends the job.
                    Server.ServerBindings.AddBinding(BoundConnectionServer);
                    Output.WriteVerbose("Connection Binding added to {0}.", Server.Name);

                    if (!_noBindBoth)
                    {
                        BoundConnectionServer.ServerBindings.AddBinding(Server);
                        Output.WriteVerbose("Connection Binding added to {0}.", BoundConnectionServer.Name);
                    }
                }
            }            
        }
        #endregion
    }
}
