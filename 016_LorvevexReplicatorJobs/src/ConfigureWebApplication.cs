/*
 * Configures a web application's replication settings on the farm. Each property setter stores its
 * value and marks it as supplied, and Execute applies only the marked settings, so omitted options
 * keep their current values. Execute picks one mode, checking them in this order. Reset deletes
 * the publish server. ChangeExternalID refreshes its remote ID. ConfigureWfe deploys the solution
 * and adds virtual directories. Otherwise the supplied settings are applied and saved.
 * PublishServer resolves the web application by Url on first access and registers it when it is
 * unknown, so Url must be set before anything reads that property.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.DirectoryServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Health;
using Microsoft.SharePoint;

using Brabefen.Diagnostics;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen;
using Brabefen.Licensing;
using Brabefen.Entities;
using Lorvevex.SynfoStats;


namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class ConfigureWebApplication : IJob
    {
        #region Variables

        /// <summary>
        /// When true, Execute deletes the publish server and returns, and every other option is
        /// ignored.
        /// </summary>
        protected bool _reset = false;

        /// <summary>
        /// Each private xxxSet flag pairs with the value field below it; Execute copies a value to
        /// the publish server only when its flag is true.
        /// </summary>
        private bool _CaptureEventsSet = false;
        protected bool _CaptureEvents = false;
        private bool _enableProcessingSet = false;
        protected bool _enableProcessing = false;
        private bool _enabledSet = false;
        protected bool _enabled = false;
        protected bool _ppenabled = false;

        private bool _cachePathSet = false;
        protected string _cachePath = String.Empty;
        private bool _packageDataPathSet = false;
        protected string _packageDataPath = String.Empty;

        private bool _packageRetentionSet = false;
        /// <summary>
        /// Day is only what the getter reports before the option is given; without
        /// _packageRetentionSet the retention is never written.
        /// </summary>
        protected Lorvevex.Replicator.PublishServer.PackageCompletedRetention _maintenanceInterval = Lorvevex.Replicator.PublishServer.PackageCompletedRetention.Day;

        private bool _remapToSiteOwnerSet = false;
        protected bool _remapToSiteOwner = false;
        private bool _remapUserTableSet = false;
        protected bool _remapUserTable = false;
        private bool _remapDomainEnabledSet = false;
        protected bool _remapDomainEnabled = false;
        private bool _remapDomainNameSet = false;
        protected string _remapDomainName = String.Empty;

        private bool _remoteExportPathSet = false;
        protected bool _remoteExportPath = false;
        private bool _remoteUserAccountSet = false;
        protected string _remoteUserAccount = String.Empty;
        private bool _remotePasswordSet = false;
        protected string _remotePassword = String.Empty;

        protected string _url = String.Empty;

        protected bool _configureWfe = false;
        protected bool _changeExternalID = false;

        /// <summary>
        /// The resolved server is not serialized. After deserialization it is null, so the property
        /// resolves it again from _url on first access.
        /// </summary>
        [NonSerialized]
        private SPPublishServer _publishServer = null;

        #endregion

        #region Properties

        public string Name
        {
            get { return "Configure Web Application"; }
        }

        public string Description
        {
            get
            {
                string xDescription = "Configures the specified Web Application" + Environment.NewLine + Environment.NewLine;
                xDescription += "Url                 - Enter a Url to a Web Application" + Environment.NewLine;

                xDescription += "Reset               - Clears all replication settings for this Web Application." + Environment.NewLine;
                xDescription += "Enabled             - Enables or disables Replicator on the Web Application." + Environment.NewLine;
                xDescription += "CaptureEvents       - Enables or disables capturing events across the entire Web Application." + Environment.NewLine;
                xDescription += "EnableProcessing    - Enables or disables processing of Replication queues." + Environment.NewLine;
                xDescription += "CachePath           - Set the cache location." + Environment.NewLine;
                xDescription += "PackageDataPath     - Set the package Data location." + Environment.NewLine;
                xDescription += "PackageRetention    - Retain completed packages for the specified period." + Environment.NewLine;
                xDescription += "RemapSiteOwner      - Enable remapping to Site owner." + Environment.NewLine;
                xDescription += "RemapUserTable      - Enable or disable remap user table." + Environment.NewLine;
                xDescription += "RemapDomain         - Enables or disables domain remapping on this" + Environment.NewLine;
                xDescription += "                      Web Application." + Environment.NewLine;
                xDescription += "RemapDomainName     - The name to use for Domain remapping." + Environment.NewLine;
                xDescription += "RemoteExportPath    - Indicates whether the Export path is on a Target Web Application." + Environment.NewLine;
                xDescription += "RemoteUserAccount   - User account used to access the remote export path." + Environment.NewLine;
                xDescription += "RemotePassword      - Password used to access the remote export path." + Environment.NewLine;
                xDescription += "ConfigureWfe          - If the Web Application is enabled for replication, deploys" + Environment.NewLine;
                xDescription += "                      the Replicator Solutions and creates Virtual Directories." + Environment.NewLine;
                xDescription += "ChangeExternalID    - Change the ID used by Replicator for external communications." + Environment.NewLine;

                return xDescription;
            }
        }

        public virtual string Help
        {
            get
            {
                string xHelpText = "Arguments:" + Environment.NewLine;
                xHelpText += "\t\t-Url <Url>" + Environment.NewLine;

                xHelpText += "\t\t[-Reset]" + Environment.NewLine;
                xHelpText += "\t\t[-Enabled <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-CaptureEvents <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-EnableProcessing <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-CachePath <Path to Cache Directory>]" + Environment.NewLine;
                xHelpText += "\t\t[-PackageDataPath <Path to Import Directory>]" + Environment.NewLine;
                xHelpText += "\t\t[-PackageRetention <Never|Hour|Day|Twodays|Week|TwoWeeks|Month|Indefinitely>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemapSiteOwner <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemapUserTable <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemapDomainEnabled <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemapDomainName <Name of Domain to remap to>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemoteExportPath <True|False>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemoteUserAccount <User account for remote export Path>]" + Environment.NewLine;
                xHelpText += "\t\t[-RemotePassword <Password for remote export Path>]" + Environment.NewLine;
                xHelpText += "\t\t[-ConfigureWfe]" + Environment.NewLine;
                xHelpText += "\t\t[-ChangeExternalID <True|False>]" + Environment.NewLine;
                return xHelpText;
            }
        }

        /// <summary>
        /// Indicates that the Web Application's Replication settings should be reset.
        /// </summary>
        public bool Reset
        {
            get { return _reset; }
            set { _reset = value; }
        }

        /// <summary>
        /// Indicates that the Web Application's Events should be captured.
        /// </summary>
        public string CaptureEvents
        {
            // These string-typed switches are parsed with Convert.ToBoolean: "true" or "false" in
            // any case works, null gives false, and other text throws FormatException when
            // assigned.
            get { return _CaptureEvents.ToString(); }
            set
            {
                _CaptureEvents = Convert.ToBoolean(value);
                _CaptureEventsSet = true;
            }
        }

        /// <summary>
        /// Indicates that queues should be processed on the Web Application.
        /// </summary>
        public string EnableProcessing
        {
            get { return _enableProcessing.ToString(); }
            set
            {
                _enableProcessing = Convert.ToBoolean(value);
                _enableProcessingSet = true;
            }
        }

        /// <summary>
        /// Indicates that the Web Application is enabled for replication.
        /// </summary>
        public string Enabled
        {
            get { return _enabled.ToString(); }
            set
            {
                _enabled = Convert.ToBoolean(value);
                _enabledSet = true;
            }
        }

        public string PPEnabled
        {
            get { return _ppenabled.ToString(); }
            set { this._ppenabled = Convert.ToBoolean(value); }
        }

        /// <summary>
        /// Indicates the local directory to use for caching documents being replicated.
        /// </summary>
        public string CachePath
        {
            get { return _cachePath; }
            set
            {
                _cachePath = value;
                _cachePathSet = true;
            }
        }

        /// <summary>
        /// Indicates the local directory to use for storing received packages.
        /// </summary>
        public string PackageDataPath
        {
            get { return _packageDataPath; }
            set
            {
                _packageDataPath = value;
                _packageDataPathSet = true;
            }
        }

        /// <summary>
        /// Indicates the length of time completed packages are retained and available to be viewed.
        /// </summary>
        public string PackageRetention
        {
            get { return _maintenanceInterval.ToString(); }
            set
            {
                // Enum.Parse ignores case here, so "week" and "Week" are the same value. An
                // unknown name throws ArgumentException when the option is assigned, before
                // Execute runs.
                _maintenanceInterval = (PublishServer.PackageCompletedRetention)Enum.Parse(typeof(PublishServer.PackageCompletedRetention), value, true);
                _packageRetentionSet = true;
            }
        }

        /// <summary>
        /// Indicates that if a saved User account cannot be remapped then the User will be remapped as the Site owner.
        /// </summary>
        public string RemapToSiteOwner
        {
            get { return _remapToSiteOwner.ToString(); }
            set
            {
                _remapToSiteOwner = Convert.ToBoolean(value);
                _remapToSiteOwnerSet = true;
            }
        }

        /// <summary>
        /// Indicates that if a User account can't be matched to one on the target server, a lookup table will be consulted to see if 
        /// there is a mapping for the saved value.
        /// </summary>
        public string RemapUserTable
        {
            get { return _remapUserTable.ToString(); }
            set
            {
                _remapUserTable = Convert.ToBoolean(value);
                _remapUserTableSet = true;
            }
        }

        /// <summary>
        /// Indicates that domains will be remapped to the Domain name parameter when remapping an original replica that is
        /// being replicated back to the original source.
        /// </summary>
        public string RemapDomainEnabled
        {
            get { return _remapDomainEnabled.ToString(); }
            set
            {
                _remapDomainEnabled = Convert.ToBoolean(value);
                _remapDomainEnabledSet = true;
            }
        }

        /// <summary>
        /// The Domain to which every saved User account should be remapped.
        /// </summary>
        public string RemapDomainName
        {
            get { return _remapDomainName; }
            set
            {
                _remapDomainName = value;
                _remapDomainNameSet = true;
            }
        }

        /// <summary>
        /// Indicates whether the export path location is on the target.
        /// </summary>
        public string RemoteExportPath
        {
            get { return _remoteExportPath.ToString(); }
            set
            {
                _remoteExportPath = Convert.ToBoolean(value);
                _remoteExportPathSet = true;
            }
        }

        /// <summary>
        /// The User account to use when accessing the remote export path.
        /// </summary>
        public string RemoteUserAccount
        {
            get { return _remoteUserAccount; }
            set
            {
                _remoteUserAccount = value;
                _remoteUserAccountSet = true;
            }
        }

        /// <summary>
        /// The password to use when accessing the remote export path.
        /// </summary>
        public string RemotePassword
        {
            get { return _remotePassword; }
            set
            {
                _remotePassword = value;
                _remotePasswordSet = true;
            }
        }

        /// <summary>
        /// The Url to the Web Application.
        /// </summary>
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// When set, Execute runs the deploy step and skips every individual setting option. It is
        /// checked after Reset and ChangeExternalID.
        /// </summary>
        public bool ConfigureWfe
        {
            get { return this._configureWfe; }
            set { this._configureWfe = value; }
        }

        /// <summary>
        /// When set, this takes precedence over ConfigureWfe and all the setting options; only
        /// Reset is checked before it.
        /// </summary>
        public bool ChangeExternalID
        {
            get { return this._changeExternalID; }
            set { this._changeExternalID = value; }
        }

        /// <summary>
        /// The instance of the LorvevexPublishServer being used.
        /// </summary>
        public SPPublishServer PublishServer
        {
            get
            {
                // Resolution happens once. Later reads return the cached instance, so changing Url
                // after the first read has no effect.
                if (_publishServer == null)
                {
                    Output.WriteVerbose("Find Web Application for Url '{0}'", _url);

                    // A new Replicator instance is created only for this first lookup.
                    Replicator repInst = new Replicator();

                    PublishServerCollection publishServers = repInst.PublishServers;

                    try
                    {
                        // A ReplicatorException from the lookup is treated as "no match" and
                        // swallowed, so the registration path below runs.
                        _publishServer = (SPPublishServer)publishServers.GetPublishServerByURL(_url);
                        Output.WriteVerbose("Existing Web Application found in Replicator. Id '{0}'", _publishServer.ID);
                    }
                    catch (ReplicatorException)
                    {
                        //No matching web apps found
                    }

                    if (_publishServer == null)
                    {
                        Output.WriteVerbose("Web Application not found in Replicator");
                        try
                        {
                            // The Url is registered as a new publish server and saved straight
                            // away. Merely reading PublishServer can therefore create a record: in
                            // Reset mode, an unknown Url is first registered and then deleted.
                            _publishServer = (SPPublishServer)repInst.PublishServers.Add(_url);
                            _publishServer.Update();
                        }
                        catch (ReplicatorException)
                        {
                            // ReplicatorExceptions pass through unchanged; any other error is
                            // wrapped with the Url and the original message.
                            throw;
                        }
                        catch (Exception exc)
                        {
                            throw new ReplicatorException(String.Format("Error configuring Web Application '{0}'. {1}", _url, exc.Message));
                        }
                    }
                }
                return _publishServer;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// An empty string means no status message is shown before the job runs.
        /// </summary>
        public virtual string PreExecuteStatus()
        {
            return String.Empty;
        }

        public virtual void Execute()
        {
            // Reset ends the job here, so any other options given with it are not applied.
            if (_reset)
            {
                PublishServer.Delete();
                return;
            }

            if (_changeExternalID)
            {
                if (PublishServer != null)
                {
                    // A new external ID is generated and the result is printed. The messages tell
                    // the user to refresh the existing connections to this web application.
                    PublishServer.RefreshPublishServerRemoteID();
                    Output.WriteVerbose(String.Format("External facing ID for Web Application, {0}", PublishServer.Url));
                    Output.WriteVerbose(String.Format("changed to {0}.", PublishServer.RemoteID) + Environment.NewLine);
                    Output.WriteVerbose("You must refresh any connections to this web application. You can refresh");
                    Output.WriteVerbose("these connections by opening, testing, and saving them in Central");
                    Output.WriteVerbose("Administration or by running the RefreshConnections command. For more");
                    Output.WriteVerbose("information on this command, see the Replicator Command-line Reference.");
                }
            }

            else if (_configureWfe)
            {
                // This mode needs replication already enabled on the web application; otherwise
                // only a message is written and nothing changes.
                if (PublishServer.Enabled)
                {
                    // The farm's solution store is read and deployed under elevated privileges,
                    // not the caller's own rights.
                    SPSecurity.RunWithElevatedPrivileges(
                            delegate()
                            {
                                // When the solution is not present in the farm, deployment is
                                // skipped, but virtual directories are still added afterwards.
                                SPSolution xLorvevexReplicator = SPFarm.Local.Solutions[SolutionIds.MainWebApp];
                                if (xLorvevexReplicator != null)
                                {
                                    Collection<SPWebApplication> xDeployedWebApps = xLorvevexReplicator.DeployedWebApplications;
                                    Collection<SPWebApplication> xTargetWebApps = new Collection<SPWebApplication>();

                                    xTargetWebApps.Add(PublishServer.SPWebApplication);

                                    bool xIsDeployed = false;
                                    // The solution is deployed only when this web application is
                                    // not already in its deployed list.
                                    foreach (SPWebApplication xDeployedWebApp in xDeployedWebApps)
                                    {
                                        if (xDeployedWebApp == PublishServer.SPWebApplication)
                                        {
                                            xIsDeployed = true;
                                            break;
                                        }
                                    }

                                    if (!xIsDeployed)
                                    {
                                        // The deployment is logged before it starts. A failure is
                                        // logged as an error and not thrown, so the job continues
                                        // to the virtual directories.
                                        try
                                        {
                                            ReplicatorException.LogException("PublishServer", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Deploy " + SolutionIds.siteSolution, xTargetWebApps[0].Name), ReplicatorException.Level.Information, true);
                                            xLorvevexReplicator.Deploy(DateTime.Now, true, xTargetWebApps, true);
                                        }
                                        catch(Exception ex)
                                        {
                                            ReplicatorException.LogException(ex, "PublishServer", ResourceText.GetString("ERR_LORVEVEXREPLICATORSOLUTIONS", "Deploy " + SolutionIds.siteSolution), ReplicatorException.Level.Error);
                                        }
                                    }
                                }
                            }
                    );

                    // Runs whether or not deployment happened or succeeded, and always passes
                    // false.
                    PublishServer.AddVirtualDirectories(false);
                }
                else
                {
                    Output.WriteVerbose("Web Application must be enabled for replication to complete this command.");
                }
            }
            else
            {
                // Settings are copied one by one, and only those whose flag was set. Nothing is
                // saved until the single Update that follows.
                if (_enabledSet)
                {
                    PublishServer.Enabled = _enabled;
                }

                if (_CaptureEventsSet)
                {
                    PublishServer.CaptureEvents = _CaptureEvents;
                }

                if (_enableProcessingSet)
                {
                    PublishServer.ProcessQueueItems = _enableProcessing;
                }

                if (_cachePathSet)
                {
                    PublishServer.CachePath = _cachePath;
                }

                if (_packageDataPathSet)
                {
                    PublishServer.PackageDataPath = _packageDataPath;
                }

                if (_packageRetentionSet)
                {
                    PublishServer.PackageRetention = _maintenanceInterval;
                }

                if (_remapToSiteOwnerSet)
                {
                    PublishServer.ReMapUserToSiteOwner = _remapToSiteOwner;
                }

                if (_remapUserTableSet)
                {
                    PublishServer.ReMapUserLookup = _remapUserTable;
                }

                if (_remapDomainEnabledSet)
                {
                    PublishServer.ReMapDomain = _remapDomainEnabled;
                }

                if (_remapDomainNameSet)
                {
                    PublishServer.ReMapDomainName = _remapDomainName;
                }

                if (_remoteExportPathSet)
                {
                    PublishServer.RemoteExportPath = _remoteExportPath;
                }

                if (_remoteUserAccountSet)
                {
                    PublishServer.RemoteUserName = _remoteUserAccount;
                }

                if (_remotePasswordSet)
                {
                    PublishServer.RemotePassword = _remotePassword;
                }

                // One Update saves all the changed settings. It runs even when no option was
                // given, in which case nothing has been changed.
                PublishServer.Update();

                // Virtual directories are rebuilt only when the web application ends up enabled
                // and at least one of six options was supplied. For example, -CachePath on an
                // enabled application qualifies, while -CaptureEvents alone does not. UAC on this
                // machine decides the argument.
                if ((PublishServer.Enabled && (_enabledSet ||
                        _remoteExportPathSet ||
                        _remoteUserAccountSet ||
                        _remotePasswordSet ||
                        _packageDataPathSet ||
                        _cachePathSet)))
                {
                    // Create virtual directories

                    if (IsUACEnabled())
                        PublishServer.AddVirtualDirectories(true);
                    else
                        PublishServer.AddVirtualDirectories(false);
                }
            }

        }

        public virtual string PostExecuteStatus()
        {
            string strMessage = string.Empty;
            // The UAC reminder is returned only when Enabled was supplied or ConfigureWfe ran, the
            // two paths that can add virtual directories. Otherwise the message is empty.
            if (_enabledSet || _configureWfe)
            {
                strMessage = "If UAC is enabled on any SharePoint web front-end server in this farm you must manually perform additional configuration tasks on those front-end servers.  See the Brabefen Replicator documentation for more information.";
            }
            return strMessage;
        }

        /// <summary>
        /// Gets or sets the instance of the object used for processing output messages.
        /// </summary>
        public IOutput Output { get; set; }

        /// <summary>
        /// Reads EnableLUA under HKLM's Policies\System key on the machine running the job; any
        /// value above zero counts as enabled. A missing value comes back as null, which
        /// Convert.ToInt32 turns into 0, so the result is false.
        /// </summary>
        private bool IsUACEnabled()
        {
            RegistryKey key = Registry.LocalMachine;

            try
            {
                key = key.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System");
                object value = key.GetValue("EnableLUA");

                int iValue = Convert.ToInt32(value);

                if (iValue > 0)
                    return true;
                else
                    return false;
            }
            finally
            {
                // The variable now holds the opened subkey, so this closes that subkey. When
                // OpenSubKey returned null, there is nothing to close.
                if (key != null)
                    key.Close();
            }

        }

        #endregion
    }
}
