/*
 * Holds one transport row of a connection in memory and writes changes back through the base
 * object. Each bound field mirrors a column, and each setter marks the object dirty only when the
 * value actually changes. The protocol settings are kept as an XML string: ProtocolConfiguration
 * parses it into the class of the current transport mode on first read, and saveState copies any
 * edits back into the string before the base write. The internal test, cascade and update methods
 * choose a configuration or notification object from the stored type codes and pass the work to
 * it. CreateTransportElement and ImportSettings write the transport as XML and read it back for
 * settings export and import.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Xml;
using Brabefen.Replicator.Transports.Configurations.Interfaces;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.Transports.Notifications.Interfaces;
using Brabefen.Replicator.Transports.Notifications.Notifications;
using Brabefen.Replicator.Transports.ProtocolConfigurations;
using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.Transports
{
    /// <summary>
    /// One way of reaching a connection (a row of the Transports table): the transport mode, how the
    /// other side is notified and configured, its priority and speeds, log interpreting, and the
    /// protocol settings of the mode, kept as XML in the row.
    /// </summary>
    [DataBound]
    public class TransportConfiguration : DatabaseBaseObject, ITransportConfiguration
    {
        /// <summary>
        /// Class of the configuration that tests a connection for ConfigurationType.WebService,
        /// found by name so that a transport can exist without it.
        /// </summary>
        private const string WEB_SERVICE_CONFIGURATION_TYPE_NAME = "Brabefen.Replicator.Transports.Configurations.Configurations.WebServiceConfiguration";

        /// <summary>
        /// Read-only from outside, because the property has no setter, so the id can only come from
        /// the row.
        /// </summary>
        [DataBound]
        private Guid _transportID;
        /// <summary>
        /// Bound under the name VirtualServerID, which the attribute gives, although the property
        /// calls it PublishServerID.
        /// </summary>
        [DataBound("VirtualServerID")]
        private Guid _publishServerID;
        [DataBound]
        private int _serverID;
        [DataBound]
        private Guid _remoteVirtualServerID;
        /// <summary>
        /// The mode, notification and configuration type are stored as short codes and cast to
        /// their enums by the properties, so an undefined code reads back as a bare number.
        /// </summary>
        [DataBound]
        private short _transportMode;
        [DataBound]
        private short _notificationType;
        [DataBound]
        private short _configurationType;
        [DataBound]
        private int _priority;
        [DataBound]
        private int _expectedSpeed;
        [DataBound]
        private int _actualSpeed;
        [DataBound]
        private bool _enableLogInterpreting;
        [DataBound]
        private string _logImportPath = string.Empty;
        [DataBound]
        private string _logInterpreterAssemblyQualifiedName = string.Empty;
        /// <summary>
        /// Starts as an empty Configuration element, so a new row always has XML for the protocol
        /// configuration class to parse.
        /// </summary>
        [DataBound("ProtocolConfiguration")]
        private string _protocolConfigurationString = "<Configuration />";

        /// <summary>
        /// The cached parse of the string above. It is not serialized, so a deserialized copy
        /// rebuilds it from the string on first read.
        /// </summary>
        [NonSerialized]
        private TransportProtocolConfiguration _protocolConfiguration;

        internal TransportConfiguration(TransportCollection ParentCollection, TransportsDS.TransportsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        public Guid TransportID
        {
            get { return _transportID; }
        }

        public Guid PublishServerID
        {
            get { return _publishServerID; }
            set
            {
                // Comparing first keeps an assignment of the same value from marking the row
                // dirty. Every other setter here follows the same rule.
                if (_publishServerID != value)
                {
                    _publishServerID = value;
                    MarkDirty();
                }
            }
        }

        public int ServerID
        {
            get { return _serverID; }
            set
            {
                if (_serverID != value)
                {
                    _serverID = value;
                    MarkDirty();
                }
            }
        }

        public Guid RemoteVirtualServerID
        {
            get { return _remoteVirtualServerID; }
            set
            {
                if (_remoteVirtualServerID != value)
                {
                    _remoteVirtualServerID = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Changing the mode starts the protocol settings of the new mode from its defaults.
        /// </summary>
        public TransportMode TransportMode
        {
            get { return (TransportMode)_transportMode; }
            set
            {
                if (_transportMode != (short)value)
                {
                    _transportMode = (short)value;
                    // Dropping the cache and the XML together means the next ProtocolConfiguration
                    // read builds the new mode's class from an empty element. Without this, the
                    // old mode's settings would be parsed by the new mode's class.
                    _protocolConfiguration = null;
                    _protocolConfigurationString = "<Configuration />";
                    MarkDirty();
                }
            }
        }

        public NotificationType NotificationType
        {
            get { return (NotificationType)_notificationType; }
            set
            {
                if (_notificationType != (short)value)
                {
                    _notificationType = (short)value;
                    MarkDirty();
                }
            }
        }

        public ConfigurationType ConfigurationType
        {
            get { return (ConfigurationType)_configurationType; }
            set
            {
                if (_configurationType != (short)value)
                {
                    _configurationType = (short)value;
                    MarkDirty();
                }
            }
        }

        public int Priority
        {
            get { return _priority; }
            set
            {
                if (_priority != value)
                {
                    _priority = value;
                    MarkDirty();
                }
            }
        }

        public int ExpectedSpeed
        {
            get { return _expectedSpeed; }
            set
            {
                if (_expectedSpeed != value)
                {
                    _expectedSpeed = value;
                    MarkDirty();
                }
            }
        }

        public int ActualSpeed
        {
            get { return _actualSpeed; }
            set
            {
                if (_actualSpeed != value)
                {
                    _actualSpeed = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// The measured speed once there is one, the expected speed before.
        /// </summary>
        public int Speed
        {
            // Example: with ActualSpeed still at ActualTransportSpeed.Unknown and ExpectedSpeed
            // 512, Speed is 512; once ActualSpeed is set to 300, Speed is 300.
            get { return _actualSpeed == (int)ActualTransportSpeed.Unknown ? _expectedSpeed : _actualSpeed; }
        }

        public bool EnableLogInterpreting
        {
            get { return _enableLogInterpreting; }
            set
            {
                if (_enableLogInterpreting != value)
                {
                    _enableLogInterpreting = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Whether the transport pauses between retries (set from the connection's EnablePauseConnection).
        /// </summary>
        public bool EnablePauseDuringRetry { get; set; }

        public string LogImportPath
        {
            get { return _logImportPath; }
            set
            {
                if (_logImportPath != value)
                {
                    _logImportPath = value;
                    MarkDirty();
                }
            }
        }

        public string LogInterpreterAssemblyQualifiedName
        {
            get { return _logInterpreterAssemblyQualifiedName; }
            set
            {
                if (_logInterpreterAssemblyQualifiedName != value)
                {
                    _logInterpreterAssemblyQualifiedName = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// The protocol settings of the transport mode, read from the stored XML on first use.
        /// </summary>
        public TransportProtocolConfiguration ProtocolConfiguration
        {
            get
            {
                // Parsed once per instance. Later reads return the same object, so edits made on
                // it stay there until saveState copies them into the string.
                if (_protocolConfiguration == null)
                {
                    switch (this.TransportMode)
                    {
                        case TransportMode.Offline:
                            _protocolConfiguration = new OfflineTransportProtocolConfiguration(_protocolConfigurationString);
                            break;
                        case TransportMode.Gateway:
                            _protocolConfiguration = new GatewayTransportProtocolConfiguration(_protocolConfigurationString);
                            break;
                        case TransportMode.SFTP:
                            _protocolConfiguration = new SFTPTransportProtocolConfiguration(_protocolConfigurationString);
                            break;
                        case TransportMode.FileCopy:
                            _protocolConfiguration = new FileCopyTransportProtocolConfiguration(_protocolConfigurationString);
                            break;
                        // Any mode not listed above, including an undefined code, is read as BITS
                        // settings.
                        default:
                            _protocolConfiguration = new BITSTransportProtocolConfiguration(_protocolConfigurationString);
                            break;
                    }
                }
                return _protocolConfiguration;
            }
        }

        /// <summary>
        /// An explicit interface implementation, so callers going through ITransportConfiguration
        /// get the same cached object, typed as the interface.
        /// </summary>
        ITransportProtocolConfiguration ITransportConfiguration.ProtocolConfiguration
        {
            get { return this.ProtocolConfiguration; }
        }

        /// <summary>
        /// Keeps the protocol settings in the row when the transport is written.
        /// </summary>
        internal override void saveState(bool UpdateChildren)
        {
            // Only a configuration that has been read can have changed. The string comparison
            // avoids marking the row dirty when the serialized form still matches what is stored.
            if (_protocolConfiguration != null && _protocolConfigurationString != _protocolConfiguration.ProtocolConfigurationString)
            {
                _protocolConfigurationString = _protocolConfiguration.ProtocolConfigurationString;
                MarkDirty();
            }
            // Runs after the copy, so the base save sees the updated protocol configuration
            // string.
            base.saveState(UpdateChildren);
        }

        /// <summary>
        /// Tests the connection through the configuration of this transport's configuration type;
        /// a transport without one has nothing to test.
        /// </summary>
        internal void testCommunication(Lorvevex.Replicator.Server Server, bool ConfirmUser, bool UseSecondaryUrl)
        {
            if (this.ConfigurationType == ConfigurationType.None)
                return;

            // Every configuration type other than None goes through the web service configuration,
            // resolved by name in the executing assembly. Assembly.GetType returns null rather
            // than throwing when the name is not found there.
            Type configurationType = Assembly.GetExecutingAssembly().GetType(WEB_SERVICE_CONFIGURATION_TYPE_NAME);
            if (configurationType == null)
                throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_CLASS") + WEB_SERVICE_CONFIGURATION_TYPE_NAME);

            // The true argument lets Activator use a non-public parameterless constructor as well.
            // The boolean result of the test is discarded, so a failure reaches the caller only as
            // an exception from TestCommunication.
            IConfiguration configuration = (IConfiguration)Activator.CreateInstance(configurationType, true);
            configuration.TestCommunication(Server, ConfirmUser, UseSecondaryUrl);
        }

        /// <summary>
        /// Tells the other side, through this transport's notification, that a package is on its
        /// way. A transport without notification tells nothing and returns false.
        /// </summary>
        internal bool cascadePackage(ReplicationPackage Package, PackageConnection PackageConnection, bool UseAdaptiveNotificationType)
        {
            INotification notification = createNotification(UseAdaptiveNotificationType);
            // The short-circuit means a null notification yields false without any call being
            // made.
            return notification != null && notification.CascadePackage(Package, PackageConnection);
        }

        /// <summary>
        /// Asks the other side, through this transport's notification, for the state of a package.
        /// </summary>
        internal bool updatePackage(ReplicationPackage Package, PackageConnection PackageConnection)
        {
            // Unlike cascadePackage, the adaptive choice here comes from the package itself rather
            // than from the caller.
            INotification notification = createNotification(Package.Adaptive);
            return notification != null && notification.UpdatePackage(Package, PackageConnection);
        }

        /// <summary>
        /// The notification of this transport's notification type; adaptive packages are notified
        /// through the adaptive web service.
        /// </summary>
        private INotification createNotification(bool Adaptive)
        {
            switch (this.NotificationType)
            {
                case NotificationType.WebService:
                    // The adaptive flag matters only for the web service type; the Tornenor
                    // notification is created the same way either way.
                    return Adaptive ? new AdaptiveWebServiceNotification() : new ReplicatorWebServiceNotification();
                case NotificationType.Tornenor:
                    return new TornenorNotification();
                // None, and any other code, give no notification, which cascadePackage and
                // updatePackage turn into false.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The transport as a "Transport" element: its settings as attributes, its protocol
        /// settings as the child element. ImportSettings reads the same form back.
        /// </summary>
        public XmlElement CreateTransportElement(XmlDocument XmlDocument)
        {
            // Enum settings are written by name through ToString, so an undefined stored code is
            // written as its number.
            XmlElement transportElement = XmlDocument.CreateElement("Transport", VERSIONNAMESPACE);
            transportElement.SetAttribute("TransportID", this.TransportID.ToString());
            transportElement.SetAttribute("TransportMode", this.TransportMode.ToString());
            transportElement.SetAttribute("NotificationType", this.NotificationType.ToString());
            transportElement.SetAttribute("ConfigurationType", this.ConfigurationType.ToString());
            transportElement.SetAttribute("Priority", this.Priority.ToString());
            transportElement.SetAttribute("ExpectedSpeed", this.ExpectedSpeed.ToString());
            transportElement.SetAttribute("EnableLogInterpreting", this.EnableLogInterpreting.ToString());
            // The log settings are written as stored, empty strings included.
            transportElement.SetAttribute("LogImportPath", this.LogImportPath);
            transportElement.SetAttribute("LogInterpreterAssemblyQualifiedName", this.LogInterpreterAssemblyQualifiedName);
            // The protocol settings element is appended last, as the only child. ImportSettings
            // relies on this when it reads Node.FirstChild.
            transportElement.AppendChild(this.ProtocolConfiguration.CreateTransportProtocolConfigurationElement(XmlDocument, VERSIONNAMESPACE));
            return transportElement;
        }

        /// <summary>
        /// Takes the settings a "Transport" element gives; settings it leaves out keep their values.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            // TransportID and TransportMode are exported but not read back here. An import
            // therefore keeps this transport's id and mode, and with them its protocol settings
            // class.
            retrieveSettingAndSet<NotificationType>("NotificationType", "NotificationType", Node, false);
            retrieveSettingAndSet<ConfigurationType>("ConfigurationType", "ConfigurationType", Node, false);
            retrieveSettingAndSet<int>("Priority", "Priority", Node, false);
            retrieveSettingAndSet<int>("ExpectedSpeed", "ExpectedSpeed", Node, false);
            retrieveSettingAndSet<bool>("EnableLogInterpreting", "EnableLogInterpreting", Node, false);
            retrieveSettingAndSet<string>("LogImportPath", "LogImportPath", Node, false);
            retrieveSettingAndSet<string>("LogInterpreterAssemblyQualifiedName", "LogInterpreterAssemblyQualifiedName", Node, false);

            // The protocol settings are imported into the cached configuration object of the
            // current mode, so they reach the row's XML only when saveState next runs.
            if (Node != null && Node.FirstChild != null)
                this.ProtocolConfiguration.ImportSettings(xmlNS, Node.FirstChild, ImportSettings);
        }
    }
}
