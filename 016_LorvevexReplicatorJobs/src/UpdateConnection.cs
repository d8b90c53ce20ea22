/*
 * Updates one existing replication connection from command-line parameters: it finds the publish
 * server by Url and the connection by ConnectionName, changes only the settings the caller
 * supplied, tests communication, and then saves. Every optional setting has either a companion
 * "set" flag or an empty-string check, so anything left out keeps the connection's current value.
 * Execute first reads isValidEdtion, then calls validateParameters, then copies the values onto
 * the Server object. Retry, pause and verbosity values are also copied onto the first transport
 * configuration. The connection is saved with Update only after TestCommunication reports success;
 * otherwise nothing is written.
 */
using System;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Transports;

namespace Lorvevex.Replicator.Jobs
{
    public class UpdateConnection : IJob
    {
        private string _url = string.Empty;
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        private string _connectionName = string.Empty;
        public string ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }

        private string _targetDomain = string.Empty;
        public string TargetDomain
        {
            get { return _targetDomain; }
            set { _targetDomain = value; }
        }

        private string _targetUserName = string.Empty;
        public string TargetUserName
        {
            get { return _targetUserName; }
            set { _targetUserName = value; }
        }

        private string _targetPassword = string.Empty;
        public string TargetPassword
        {
            get { return _targetPassword; }
            set { _targetPassword = value; }
        }

        /// <summary>
        /// The Set flag records whether the option was given at all, so Execute can tell "not
        /// given" apart from "False". Convert.ToBoolean takes "True" or "False" in any case, turns
        /// null into false, and throws FormatException on any other text.
        /// </summary>
        private bool _pauseOutboundPackagingSet = false;
        private bool _pauseOutboundPackaging = false;
        /// <summary>
        /// The meaning is inverted when applied: True pauses packaging by setting EnableOutbound to
        /// false in Execute.
        /// </summary>
        public string PauseOutboundPackaging
        {
            get { return _pauseOutboundPackaging.ToString(); }
            set { _pauseOutboundPackagingSet = true; _pauseOutboundPackaging = Convert.ToBoolean(value); }
        }

        private bool _pauseInboundProcessingSet = false;
        private bool _pauseInboundProcessing = false;
        public string PauseInboundProcessing
        {
            get { return _pauseInboundProcessing.ToString(); }
            set { _pauseInboundProcessingSet = true; _pauseInboundProcessing = Convert.ToBoolean(value); }
        }

        private bool _enableEventCaptureSet = false;
        private bool _enableEventCapture = false;
        public string EnableEventCapture
        {
            get { return _enableEventCapture.ToString(); }
            set { _enableEventCaptureSet = true; _enableEventCapture = Convert.ToBoolean(value); }
        }

        /// <summary>
        /// An enum always has a value, so the flag is the only way to know the caller chose one.
        /// </summary>
        private ServerConflictHandling _conflictHandling;
        private bool _isSetConflictHandling;
        public ServerConflictHandling ConflictHandling
        {
            get { return _conflictHandling; }
            set { _conflictHandling = value; _isSetConflictHandling = true; }
        }

        private bool _emailWebSiteAdmin;
        private bool _isSetEmailWebSiteAdmin;
        public bool EmailWebSiteAdmin
        {
            get { return _emailWebSiteAdmin; }
            set { _emailWebSiteAdmin = value; _isSetEmailWebSiteAdmin = true; }
        }

        private bool _emailItemUpdater;
        private bool _isSetEmailItemUpdater;
        public bool EmailItemUpdater
        {
            get { return _emailItemUpdater; }
            set { _emailItemUpdater = value; _isSetEmailItemUpdater = true; }
        }

        private bool _emailItemOwner;
        private bool _isSetEmailItemOwner;
        public bool EmailItemOwner
        {
            get { return _emailItemOwner; }
            set { _emailItemOwner = value; _isSetEmailItemOwner = true; }
        }

        /// <summary>
        /// Giving an empty string turns the option off in Execute, while not giving it leaves the
        /// current setting alone.
        /// </summary>
        private string _emailSpecificAddress = string.Empty;
        private bool _isSetEmailSpecificAddress;
        public string EmailSpecificAddress
        {
            get { return _emailSpecificAddress; }
            set { _emailSpecificAddress = value; _isSetEmailSpecificAddress = true; }
        }

        /// <summary>
        /// This is kept as text so it can hold either "Infinite" or a number. It is parsed only in
        /// Execute, and an empty value means unchanged.
        /// </summary>
        private string _maxRetryCount = string.Empty;
        public string MaximunRetryCount
        {
            get { return _maxRetryCount; }
            set { _maxRetryCount = value; }
        }

        private bool _enablePauseConnection;
        private bool _isSetEnablePauseConnection;
        public bool EnablePauseConnection
        {
            get { return _enablePauseConnection; }
            set { _enablePauseConnection = value; _isSetEnablePauseConnection = true; }
        }

        /// <summary>
        /// Empty means unchanged. Otherwise Execute parses it with Convert.ToInt16.
        /// </summary>
        private string _retryCountBeforePausing = string.Empty;
        public string RetryCountBeforePausing
        {
            get { return _retryCountBeforePausing; }
            set { _retryCountBeforePausing = value; }
        }

        /// <summary>
        /// This is a number of minutes, held as text. Empty means unchanged, and Execute parses it
        /// with Convert.ToInt16.
        /// </summary>
        private string _pauseDuration = string.Empty;
        public string PauseDuration
        {
            get { return _pauseDuration; }
            set { _pauseDuration = value; }
        }

        private bool _isSetMonitorUpdateLevel;
        private Server.VerbosityLevel _monitorUpdateLevel;
        public Server.VerbosityLevel MonitorUpdateLevel
        {
            get { return _monitorUpdateLevel; }
            set { _monitorUpdateLevel = value; _isSetMonitorUpdateLevel = true; }
        }

        /// <summary>
        /// isValidEdtion is read on every Execute, so this flag limits the license warning to once
        /// per job instance.
        /// </summary>
        private bool _warningDisplayed = false;

        public string Name
        {
            get { return "Update Replicator Connection"; }
        }

        public string Description
        {
            get
            {
                String buffer = "Updates configuration for Replication Connections." + Environment.NewLine;
                buffer += "Url                       - The Url of the web application." + Environment.NewLine;
                buffer += "ConnectionName            - The name of the connection to update." + Environment.NewLine;
                buffer += "TargetDomain              - The domain for the target user account." + Environment.NewLine;
                buffer += "TargetUserName            - The currently configured user name of the" + Environment.NewLine;
                buffer += "                            application pool account on the Target Web" + Environment.NewLine;
                buffer += "                            Application." + Environment.NewLine;
                buffer += "TargetPassword            - The password for the target user account." + Environment.NewLine;
                buffer += "PauseOutboundPackaging    - Pauses/resumes outbound packaging" + Environment.NewLine;
                buffer += "                            on this connection." + Environment.NewLine;
                buffer += "PauseInboundProcessing    - Pauses/resumes inbound package processing" + Environment.NewLine;
                buffer += "                            on this connection." + Environment.NewLine;
                buffer += "EnableEventCapture        - Enables/disables event capture on this" + Environment.NewLine;
                buffer += "                            connection." + Environment.NewLine;
                buffer += "ConflictHandling          - Specifies what action is to be taken on inbound" + Environment.NewLine;
                buffer += "                            Events when a conflict is detected." + Environment.NewLine;
                buffer += "EmailWebSiteAdmin         - Sends email notifications to the Web" + Environment.NewLine;
                buffer += "                            Site Administrator." + Environment.NewLine;
                buffer += "EmailItemUpdater          - Sends email notifications to the Item Updater." + Environment.NewLine;
                buffer += "EmailItemOwner            - Sends email notifications to the Item Owner." + Environment.NewLine;
                buffer += "EmailSpecificAddress      - Send an email notification to the specified address." + Environment.NewLine;
                buffer += "                            Type \"\" for unchecking this option." + Environment.NewLine;
                buffer += "MaximunRetryCount         - Specifies the maximum number of times Replicator" + Environment.NewLine;
                buffer += "                            should retry processing and sending a package." + Environment.NewLine;
                buffer += "EnablePauseConnection     - Specifies if processing should be periodically" + Environment.NewLine;
                buffer += "                            paused during the retry process." + Environment.NewLine;
                buffer += "RetryCountBeforePausing   - Specifies the number of times Replicator" + Environment.NewLine;
                buffer += "                            should retry a package before pausing." + Environment.NewLine;
                buffer += "PauseDuration             - Specifies the pause duration in minutes." + Environment.NewLine;
                buffer += "MonitorUpdateLevel        - Specifies a monitor update level that is" + Environment.NewLine;
                buffer += "                            appropriate for your network." + Environment.NewLine;
                buffer += "Example:" + Environment.NewLine;
                buffer += "repadm -o UpdateConnection -Url http://corporateoffice" + Environment.NewLine;
                buffer += "-ConnectionName CorporateToLondonConnection" + Environment.NewLine;
                buffer += "-TargetDomain londonoffice -TargetUserName spadmin -TargetPassword pa55w0rd" + Environment.NewLine;
                return buffer;
            }
        }

        public string Help
        {
            get
            {
                String buffer = "Arguments:" + Environment.NewLine;
                buffer += "\t-Url <WebApplicationUrl>" + Environment.NewLine;
                buffer += "\t-ConnectionName <Name>" + Environment.NewLine;
                buffer += "\t[-TargetDomain <Domain>]" + Environment.NewLine;
                buffer += "\t[-TargetUserName <UserName>]" + Environment.NewLine;
                buffer += "\t[-TargetPassword <Password>]" + Environment.NewLine;
                buffer += "\t[-PauseOutboundPackaging <True|False>]" + Environment.NewLine;
                buffer += "\t[-PauseInboundProcessing <True|False>]" + Environment.NewLine;
                buffer += "\t[-EnableEventCapture <True|False>]" + Environment.NewLine;
                buffer += "\t[-ConflictHandling <Apply|Skip|GenerateConflict>]" + Environment.NewLine;
                buffer += "\t[-EmailWebSiteAdmin <True|False>]" + Environment.NewLine;
                buffer += "\t[-EmailItemUpdater <True|False>]" + Environment.NewLine;
                buffer += "\t[-EmailItemOwner <True|False>]" + Environment.NewLine;
                buffer += "\t[-EmailSpecificAddress <E-mail|\"\">]" + Environment.NewLine;
                buffer += "\t[-MaximunRetryCount <Infinite|CountNumber>]" + Environment.NewLine;
                buffer += "\t[-EnablePauseConnection <True|False>]" + Environment.NewLine;
                buffer += "\t[-RetryCountBeforePausing <CountNumber>]" + Environment.NewLine;
                buffer += "\t[-PauseDuration <DurationNumber>]" + Environment.NewLine;
                buffer += "\t[-MonitorUpdateLevel <Minimal|Normal>]" + Environment.NewLine;
                return buffer;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: license check, parameter check, lookup, copying values,
        /// transport sync, connection test, save. Any exception along the way leaves the stored
        /// connection unchanged, because Update is the last step.
        /// </summary>
        public void Execute()
        {
            // When the license lacks the command-line feature, Execute returns without an
            // exception; the only sign is the console warning.
            if (isValidEdtion)
            {
                validateParameters();
                Replicator replicator = new Replicator();
                // new Uri throws UriFormatException for a Url that is not absolute, before any
                // lookup happens.
                PublishServer publishServer = replicator.PublishServers.GetPublishServerByURL(new Uri(Url));
                if (publishServer == null)
                    throw new ReplicatorException(String.Format("Could not find the Web Application with url {0}", Url));
                Server server = publishServer.Servers.GetServerByName(ConnectionName);
                if (server == null)
                    throw new ReplicatorException(String.Format("Could not find the Replicator Connection with name: {0}", ConnectionName));
                // An empty value falls back to the current one, so domain and user name can be
                // changed but never cleared here.
                server.Domain = !String.IsNullOrEmpty(TargetDomain) ? TargetDomain : server.Domain;
                server.UserName = !String.IsNullOrEmpty(TargetUserName) ? TargetUserName : server.UserName;
                // The password is written only when supplied, so an update that changes other
                // settings keeps the stored password.
                if (!String.IsNullOrEmpty(TargetPassword))
                    server.Password = TargetPassword;
                // For example, -PauseOutboundPackaging True with -PauseInboundProcessing False
                // gives EnableOutbound false and EnableInbound true. Options that were not given
                // copy the existing value back.
                server.EnableOutbound = _pauseOutboundPackagingSet ? !_pauseOutboundPackaging : server.EnableOutbound;
                server.EnableInbound = _pauseInboundProcessingSet ? !_pauseInboundProcessing : server.EnableInbound;
                server.CaptureEvents = _enableEventCaptureSet ? _enableEventCapture : server.CaptureEvents;
                if (_isSetConflictHandling)
                    server.ConflictProcessing = ConflictHandling;
                if (_isSetEmailWebSiteAdmin)
                    server.EmailSiteAdmins = EmailWebSiteAdmin;
                if (_isSetEmailItemOwner)
                    server.EmailOriginalUser = EmailItemOwner;
                if (_isSetEmailItemUpdater)
                    server.EmailUpdateUser = EmailItemUpdater;
                // For example, "ops@x" turns specific-user mail on with that address, and "" turns
                // it off and clears the address.
                if (_isSetEmailSpecificAddress)
                {
                    if (!String.IsNullOrEmpty(EmailSpecificAddress))
                    {
                        server.EmailSpecificUsers = true;
                        server.EmailSpecificUsersEmailAddresses = EmailSpecificAddress;
                    }
                    else
                    {
                        server.EmailSpecificUsers = false;
                        server.EmailSpecificUsersEmailAddresses = String.Empty;
                    }
                }
                // Each block below takes Transports[0], so the connection must have at least one
                // transport when a retry count, pause switch or monitor level is given.
                TransportConfiguration transportConfig = null;
                if (!String.IsNullOrEmpty(MaximunRetryCount))
                {
                    // "Infinite" is matched in any case and stored as -1. Any other text goes
                    // through Convert.ToInt16: "5" gives 5, "0" or "-3" throws the
                    // ReplicatorException below, "40000" throws OverflowException and "abc" throws
                    // FormatException.
                    if (MaximunRetryCount.Equals("Infinite", StringComparison.OrdinalIgnoreCase))
                        server.MaxRetryCount = -1;
                    else
                    {
                        server.MaxRetryCount = Convert.ToInt16(MaximunRetryCount);
                        if (server.MaxRetryCount <= 0)
                            throw new ReplicatorException("Error updating Replication Connection. Invalid value for specified retry count.");
                    }
                    // The same limit is copied to the transport's protocol configuration, so both
                    // places hold the same retry count.
                    transportConfig = server.Transports[0];
                    transportConfig.ProtocolConfiguration.MaxRetryCount = server.MaxRetryCount;
                }
                if (_isSetEnablePauseConnection)
                {
                    // The pause switch is copied to the connection and to the first transport's
                    // EnablePauseDuringRetry.
                    server.EnablePauseConnection = EnablePauseConnection;
                    transportConfig = server.Transports[0];
                    transportConfig.EnablePauseDuringRetry = server.EnablePauseConnection;
                }
                // Non-numeric text throws FormatException here, before anything is saved.
                if (!String.IsNullOrEmpty(RetryCountBeforePausing))
                    server.MaxRetryCountBeforePause = Convert.ToInt16(RetryCountBeforePausing);
                if (!String.IsNullOrEmpty(PauseDuration))
                    server.PauseDuration = Convert.ToInt16(PauseDuration);
                if (_isSetMonitorUpdateLevel)
                {
                    server.Verbosity = MonitorUpdateLevel;
                    transportConfig = server.Transports[0];
                    // The two VerbosityLevel enums are matched by number: the value is cast to
                    // Int16, turned into decimal text, and parsed back with Enum.Parse. For
                    // example, a level whose underlying value is 1 becomes "1", which becomes the
                    // transport enum member with value 1.
                    transportConfig.ProtocolConfiguration.VerbosityLevel = (Brabefen.Replicator.Transports.Interfaces.VerbosityLevel)(Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.VerbosityLevel), "" + ((Int16)server.Verbosity)));
                }
                String error = String.Empty;
                Boolean connectionSuccessful = true;
                // The values set above exist only on the in-memory Server object at this point.
                // The test runs against them before anything is persisted.
                server.TestCommunication(true, out error, out connectionSuccessful, true);
                // On failure the error text is appended to the message together with the
                // connection and publish server names, and Update is skipped.
                if (!connectionSuccessful)
                    throw new Brabefen.Replicator.ReplicatorException(String.Format("Failed to update Replication Connection {0} on Publish Server {1}: " + error, server.Name, publishServer.Name));
                else
                {
                    try
                    {
                        // Output must be assigned by the caller before Execute, because it is used
                        // here without a null check.
                        server.Update();
                        Output.WriteVerbose(String.Format("Successfully updated Replication Connection {0} on Publish Server {1}.", server.Name, publishServer.Name));
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Only the two lookup keys are required; every other parameter is optional.
        /// </summary>
        private void validateParameters()
        {
            if (String.IsNullOrEmpty(Url))
                throw new ReplicatorException("Missing parameter: Url");
            if (String.IsNullOrEmpty(ConnectionName))
                throw new ReplicatorException("Missing parameter: ConnectionName");
        }

        /// <summary>
        /// A new Replicator is created on each read. Its License is cast to LorvevexLicense, which
        /// throws InvalidCastException for any other license type.
        /// </summary>
        protected bool isValidEdtion
        {
            get
            {
                bool isValid = true;
                Replicator replicator = new Replicator();
                if (!((LorvevexLicense)replicator.License).IsEnabledFeature(LicenseFeatureType.CommandLine))
                {
                    isValid = false;
                    if (!_warningDisplayed)
                    {
                        _warningDisplayed = true;
                        Console.WriteLine(Environment.NewLine + ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
                    }
                }
                return isValid;
            }
        }

        /// <summary>
        /// Neither status hook adds text for this job.
        /// </summary>
        public virtual string PostExecuteStatus()
        {
            return string.Empty;
        }

        public virtual string PreExecuteStatus()
        {
            return string.Empty;
        }

        public IOutput Output { get; set; }
    }
}
