using System;
using System.Collections;
using System.Xml;
using Brabefen.KPI.Alerts.Channels;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;

namespace Brabefen.KPI.Alerts.Triggers
{
    /// <summary>
    /// Base trigger that holds the trigger's id, its target KPI, its channels and the per-channel
    /// configuration XML. The base Evaluate never fires, so a subclass must override it before any
    /// alert can be sent.
    /// </summary>
    [Serializable]
    public class KPIAlertTriggerBase : ExportableKPIBase, IKPIAlertTrigger, IKPIAlertChannelConfiguration
    {

        #region constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public KPIAlertTriggerBase()
        {
            // Each new trigger gets a fresh id. The collection's ImportSettings matches triggers
            // it has already created by this id.
            _id = Guid.NewGuid();
        }

        #endregion

        #region private fields
        /// <summary>
        /// The parsed node is not serialized. After deserialization it is rebuilt from
        /// ChannelConfiguration on first access.
        /// </summary>
        [NonSerialized]
        private XmlNode _ChannelConfigurationAsXml;
        protected Guid _id = Guid.Empty;
        protected Guid _kpiId = Guid.Empty;
        private string _name = string.Empty;
        private IKPIAlertChannel _kpiAlertChannels = new KPIAlertChannelCollection();
        private string _ChannelConfiguration = string.Empty;
        #endregion

        #region properites

        /// <summary>
        /// The system-assigned globally unique identifier of this trigger.
        /// </summary>
        public Guid Id
        {
            get { return _id; }
            internal set { _id = value; }
        }

        /// <summary>
        /// The globally unique identifier of the KPI that is monitored by this 
        /// trigger.
        /// </summary>
        public Guid KpiId
        {
            get { return _kpiId; }
            set { _kpiId = value; }
        }

        /// <summary>
        /// The name of this trigger.
        /// </summary>
        [ExportSettings]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The list of channels to send alerts on.
        /// </summary>
        /// <Remarks>
        /// These are instances of custom classes that you may write. Just create
        /// a class that implements <see cref="IKPIAlertChannel"/>. The return
        /// value of <see cref="Evaluate"/> determines if the KPI alert will be
        /// sent on these channels or not.
        /// </Remarks>
        public IKPIAlertChannel KPIAlertChannels
        {
            get { return _kpiAlertChannels; }
            set { _kpiAlertChannels = value; }
        }

        /// <summary>
        /// The xml of the unique setting this instance takes for the given channels
        /// </summary>
        public string ChannelConfiguration
        {
            get { return _ChannelConfiguration; }
            set { _ChannelConfiguration = value; }
        }

        /// <summary>
        /// Converts the stored xml into an <see cref="XmlNode"/>
        /// </summary>
        protected XmlNode ChannelConfigurationAsXml
        {
            get
            {
                // The string is parsed only once per instance. Later changes to
                // ChannelConfiguration do not replace a node that is already cached.
                if (_ChannelConfigurationAsXml == null)
                {
                    // Malformed XML leaves the cache null. The parse is then retried on the next
                    // access, and export leaves the configuration out.
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(ChannelConfiguration);
                        // FirstChild is the document's first node. That is the XML declaration,
                        // not the root element, when a declaration is present.
                        _ChannelConfigurationAsXml = doc.FirstChild;
                    }
                    catch (XmlException ex)
                    {
                    }
                }
                return _ChannelConfigurationAsXml;
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Evaluates a trigger against a single KPI result.
        /// </summary>
        /// <param name="PreviousKPIResult"></param>
        /// <param name="NewKPIResult">The <see cref="IKPIResultant"/> to 
        /// evaluate, containing the newest state of the result.</param>
        /// <returns>A value of <see cref="true"/> indicates that the alert 
        /// channels should be notified; otherwise, a value of <see cref="false"/> 
        /// is returned.</returns>
        /// <Remarks>The alert channels will receive the result provided to 
        /// this function</Remarks>
        public virtual bool Evaluate(IKPIResultant PreviousKPIResult, IKPIResultant NewKPIResult)
        {
            // The default implementation never alerts.
            return false;
        }

        #endregion

        /// <summary>
        /// Appends the channel settings and the configuration XML under the element built by the
        /// base export. Either part is left out when it is missing.
        /// </summary>
        public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            XmlElement kpiAlertTriggerBaseProperty = base.ExportSettings(XmlDocument, ExportSettings);
            if (KPIAlertChannels is IExportableKPI)
            {

                XmlElement kpiAlertChannelsProperty = ((IExportableKPI)KPIAlertChannels).ExportSettings(XmlDocument, ExportSettings);
                if (kpiAlertChannelsProperty != null)
                    kpiAlertTriggerBaseProperty.AppendChild(kpiAlertChannelsProperty);
            }
            if (ChannelConfigurationAsXml != null)
            {
                // The cached node belongs to its own document. It must be imported into the target
                // document before it can be appended.
                XmlNode xmlConfig = XmlDocument.ImportNode(ChannelConfigurationAsXml, true);
                kpiAlertTriggerBaseProperty.AppendChild(xmlConfig);
            }
            return kpiAlertTriggerBaseProperty;

        }

        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            // The base import runs before the child nodes are read.
            base.ImportSettings(xmlNS, Node, ImportSettings);

            //Import KPI Alert Trigger
            if (Node.HasChildNodes)
            {

                //Import KPI Alert Channel
                if (KPIAlertChannels is IExportableKPI)
                {
                    // Child lookups use the "Rep" prefix, so xmlNS must map that prefix to the
                    // export namespace.
                    XmlNode AlertChannelsNode = Node.SelectSingleNode("Rep:AlertChannels", xmlNS);
                    if (AlertChannelsNode != null)
                        ((IExportableKPI)KPIAlertChannels).ImportSettings(xmlNS, AlertChannelsNode, ImportSettings);
                }
                // The configuration is stored as raw outer XML. It is only parsed when
                // ChannelConfigurationAsXml is first read.
                XmlNode configurations = Node.SelectSingleNode("Rep:Configurations", xmlNS);
                if (configurations != null)
                    this.ChannelConfiguration = configurations.OuterXml;

            }
        }
    }
}
