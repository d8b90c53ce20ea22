using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Brabefen.KPI.Alerts.Channels;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;

namespace Brabefen.KPI.Alerts.Triggers
{
    /// <summary>
    /// Exported under the element name AlertTriggers.
    /// </summary>
    [Serializable]
    [ExportSettings(XMLFriendlyName="AlertTriggers")]
    public class KPIAlertTriggerCollection : ExportableKPIBase, IEnumerable
    {
        #region constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public KPIAlertTriggerCollection()
        {
            _kpiAlertTriggers = new List<IKPIAlertTrigger>();
        }
        #endregion

        #region private fields

        private List<IKPIAlertTrigger> _kpiAlertTriggers;
        [NonSerialized]
        private bool _isDirty;
        #endregion

        #region properites

        public bool IsDirty
        {
            get { return _isDirty; }
        }

        /// <summary>
        /// Adds a trigger to collection
        /// </summary>
        /// <param name="kpiAlertTrigger">The <see cref="IKPIAlertTrigger"/> to 
        /// add to the collection.</param>
        public void Add(IKPIAlertTrigger kpiAlertTrigger)
        {
            // Contains relies on the triggers' equality. Adding the same trigger twice is ignored
            // and leaves IsDirty unchanged.
            if (!_kpiAlertTriggers.Contains(kpiAlertTrigger))
            {
                _kpiAlertTriggers.Add(kpiAlertTrigger);
                _isDirty = true;
            }
        }

        /// <summary>
        /// Removes a "Alert" trigger from the collection
        /// </summary>
        /// <param name="kpiAlertTrigger">The <see cref="IKPIAlertTrigger"/> to 
        /// remove from the collection.</param>
        public void Remove(IKPIAlertTrigger kpiAlertTrigger)
        {
            // Marks the collection dirty even when the trigger was not in it.
            _kpiAlertTriggers.Remove(kpiAlertTrigger);
            _isDirty = true;
        }

        /// <summary>
        /// Removes the named trigger from the collection
        /// </summary>
        /// <param name="kpiAlertTriggerName">The name of the <see cref="IKPIAlertTrigger"/> 
        /// to remove from the collection.</param>
        public void Remove(string kpiAlertTriggerName)
        {
            // Iterates over a copy because Remove changes the list. Every trigger with a matching
            // name is removed, not just the first.
            foreach (IKPIAlertTrigger kpiAlertTrigger in _kpiAlertTriggers.ToArray())
            {
                // string.Equals here is ordinal and case-sensitive.
                if (kpiAlertTrigger.Name.Equals(kpiAlertTriggerName))
                    this.Remove(kpiAlertTrigger);
            }
        }

        /// <summary>
        /// Removes all triggers from the collection.
        /// </summary>
        public void Clear()
        {
            _kpiAlertTriggers.Clear();
            _isDirty = true;
        }

        /// <summary>
        /// Gets a trigger by its index in the collection.
        /// </summary>
        /// <param name="index">The zero-based index of the trigger to get.</param>
        /// <returns>An <see cref="IKPIAlertTrigger"/>.</returns>
        public IKPIAlertTrigger this[int index]
        {
            get { return _kpiAlertTriggers[index]; }
        }

        /// <summary>
        /// Gets a trigger by its unique ID.
        /// </summary>
        /// <param name="id">The ID of the trigger to get.</param>
        /// <returns>An <see cref="IKPIAlertTrigger"/>.</returns>
        public IKPIAlertTrigger this[Guid id]
        {
            get
            {
                foreach (IKPIAlertTrigger kpiAlertTrigger in _kpiAlertTriggers)
                {
                    if (kpiAlertTrigger.Id == id)
                        return kpiAlertTrigger;
                }
                // Returns null, not an exception, when no id matches.
                return null;
            }
        }

        ///<summary>
        /// Returns all alert triggers assigned to the given KpiId argument
        /// </summary>
        ///<param name="KpiId">The KPI ID to fetch alert triggers for</param>
        ///<returns>Returns Alert triggers corresponding to the KPI Id</returns>
        public IKPIAlertTrigger[] GetByKPIId(Guid KpiId)
        {
            List<IKPIAlertTrigger> alertTriggers = new List<IKPIAlertTrigger>();
            foreach (IKPIAlertTrigger alertTrigger in _kpiAlertTriggers)
            {
                if (alertTrigger.KpiId == KpiId) 
                    alertTriggers.Add(alertTrigger);
            }
            return alertTriggers.ToArray();
        }

        /// <summary>
        /// Gets a trigger by its name.
        /// </summary>
        /// <param name="kpiAlertTriggerName">The name of the trigger to get.</param>
        /// <returns>An <see cref="IKPIAlertTrigger"/>.</returns>
        public IKPIAlertTrigger this[string kpiAlertTriggerName]
        {
            get
            {
                foreach (IKPIAlertTrigger kpiAlertTrigger in _kpiAlertTriggers)
                {
                    // Returns the first match when several triggers share a name.
                    if (kpiAlertTrigger.Name.Equals(kpiAlertTriggerName))
                        return kpiAlertTrigger;
                }
                return null;
            }
        }
        #endregion

        #region public methods
        public IEnumerator GetEnumerator()
        {
            return _kpiAlertTriggers.GetEnumerator();
        }

        public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            // An empty collection exports null instead of an empty element.
            if (_kpiAlertTriggers.Count > 0)
            {
                XmlElement settings = base.ExportSettings(XmlDocument, ExportSettings, false);
                foreach (IKPIAlertTrigger kpiAlertTrigger in this)
                {
                    // Triggers that do not implement IExportableKPI are skipped without notice.
                    if (kpiAlertTrigger is IExportableKPI)
                    {
                        XmlElement kpiAlertTriggerProperty = ((IExportableKPI)kpiAlertTrigger).ExportSettings(XmlDocument, ExportSettings);
                        if (kpiAlertTriggerProperty != null)
                            settings.AppendChild(kpiAlertTriggerProperty);
                    }
                }
                return settings;
            }
            return null;
        }

        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);
            if (Node != null)
            {
                // Clear empties the list before the nodes are read. The id lookup below therefore
                // only finds triggers added earlier in this same import. A repeated id in the XML
                // re-imports onto the same instance.
                Clear();
                foreach (XmlNode triggerNode in Node.ChildNodes)
                {
                    Guid triggerId = Guid.Empty;
                    string triggerName = string.Empty;

                    triggerId = retrieveSetting<Guid>("Id", triggerNode, false);
                    triggerName = retrieveSetting("Name", triggerNode, false);

                    IKPIAlertTrigger alertTrigger = null;
                    if (triggerId != Guid.Empty)
                    {
                        try
                        {
                            // The Guid indexer returns null on a miss, which leads to creating a
                            // new trigger.
                            alertTrigger = this[triggerId];
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                    }

                    if (alertTrigger == null)
                    {
                        // An unknown trigger is created by reflection from AssemblyName and
                        // TypeName. The type needs a public parameterless constructor.
                        string assemblyName = retrieveSetting("AssemblyName", triggerNode, false);
                        string typename = retrieveSetting("TypeName", triggerNode, false);
                        Type triggerType = Assembly.Load(assemblyName).GetType(typename);
                        // Rejects a type that exists but does not implement IKPIAlertTrigger. If
                        // TypeName is not found, triggerType is null and CreateInstance throws
                        // ArgumentNullException.
                        if (triggerType != null && !typeof(IKPIAlertTrigger).IsAssignableFrom(triggerType))
                            throw new InvalidCastException(string.Format("Type '{0}' does not implement {1}.", triggerType.FullName, typeof(IKPIAlertTrigger).Name));
                        alertTrigger = (IKPIAlertTrigger)Activator.CreateInstance(triggerType);
                        Add(alertTrigger);
                    }
                    // A trigger that does not implement IExportableKPI makes this cast throw
                    // InvalidCastException.
                    if (alertTrigger != null) ((IExportableKPI)alertTrigger).ImportSettings(xmlNS, triggerNode, ImportSettings);
                }
            }
        }
        #endregion

        #region Alert Evaluation Functions
        /// <summary>
        /// Sends NewKPIResult on the channels of each trigger bound to KpiId whose Evaluate returns
        /// true. Triggers for other KPIs are skipped before their Evaluate runs.
        /// </summary>
        public void Evaluate(IKPIResultant PreviousKPIResult, IKPIResultant NewKPIResult, Guid KpiId)
        {

            foreach (IKPIAlertTrigger alertTrigger in this)
            {
                if (alertTrigger.KpiId == KpiId && alertTrigger.Evaluate(PreviousKPIResult, NewKPIResult))
                {
                    // fist merge the channel configurations
                    IKPIAlertChannel alertChannel = alertTrigger.KPIAlertChannels;
                    // The merge must run before SendAlert so that the channel sends with the
                    // trigger's settings applied. The merged string is written into the channel's
                    // ChannelConfiguration, so it stays on the channel object after this call.
                    mergeChannelConfigurations(alertTrigger, ref alertChannel);
                    alertChannel.SendAlert(NewKPIResult);
                }

            }


        }

        #endregion

        #region Private Methods
        /// <summary>
        /// For a channel collection, merges into each configurable member. For a single
        /// configurable channel, merges into it directly. Other channels are left unchanged.
        /// </summary>
        private void mergeChannelConfigurations(IKPIAlertTrigger kpiAlertTrigger, ref IKPIAlertChannel kpiAlertChannel)
        {
            if (kpiAlertChannel is KPIAlertChannelCollection)
            {
                foreach (IKPIAlertChannel alertChannel in (KPIAlertChannelCollection)kpiAlertChannel)
                {
                    if (alertChannel is IKPIAlertChannelConfiguration)
                        ((IKPIAlertChannelConfiguration)alertChannel).ChannelConfiguration = mergeChannelConfiguration(kpiAlertTrigger, alertChannel);

                }
            }
            else if (kpiAlertChannel is IKPIAlertChannelConfiguration)
                ((IKPIAlertChannelConfiguration)kpiAlertChannel).ChannelConfiguration = mergeChannelConfiguration(kpiAlertTrigger, kpiAlertChannel);

        }

        /// <summary>
        /// Merges the two objects configurations together.
        /// </summary>
        /// <param name="kpiAlertTrigger">The trigger which will be used to lookup the settings required</param>
        /// <param name="kpiAlertChannel">The channel configuration which will be attempted to use to merge the settings with</param>
        /// <returns></returns>
        private string mergeChannelConfiguration(IKPIAlertTrigger kpiAlertTrigger, IKPIAlertChannel kpiAlertChannel)
        {
            // Trigger settings take precedence over the channel's own settings. The result is the
            // merged XML, or an empty string when neither side has settings.
            string result = string.Empty;
            
            // Get settings from the kpiAlertTrigger object, which is an IKPIAlertChannelConfiguration
            XmlNode triggerSettings = null;
            if (kpiAlertTrigger is IKPIAlertChannelConfiguration)
            {
                XmlNode kpiConfiguration = null;
                string kpiAlertTriggerConfig = ((IKPIAlertChannelConfiguration)kpiAlertTrigger).ChannelConfiguration;
                XmlDocument kpiConfigDoc = new XmlDocument();
                try
                {
                    kpiConfigDoc.LoadXml(kpiAlertTriggerConfig);
                    // As in the base class, this is the first node of the document, and parse
                    // failures leave it null.
                    kpiConfiguration = kpiConfigDoc.FirstChild;
                }
                catch (XmlException ex)
                {
                }
                //Get all of the configuration options for this kpi alert channel
                kpiConfigDoc = new XmlDocument();
                // The fresh document only supplies a name table for the namespace manager.
                XmlNamespaceManager ns = new XmlNamespaceManager(kpiConfigDoc.NameTable);
                if (kpiConfiguration != null)
                {
                    string xmlNs = kpiConfiguration.NamespaceURI;
                    // Binds "Rep" to the namespace of the trigger's configuration root, so the
                    // XPath matches entries in that namespace.
                    ns.AddNamespace("Rep", xmlNs);
                    // Selects the entry whose TypeName attribute equals the channel's
                    // namespace-qualified type name, as returned by GetType().ToString().
                    string xpath = string.Format("Rep:Configuration[@TypeName='{0}']", kpiAlertChannel.GetType());
                    triggerSettings = kpiConfiguration.SelectSingleNode(xpath, ns);
                }
            }
            //Get settings from the channel's own configuration
            XmlNode channelSettings = null;
            if (kpiAlertChannel is IKPIAlertChannelConfiguration)
            {
                string kpiAlertChannelConfig = ((IKPIAlertChannelConfiguration)kpiAlertChannel).ChannelConfiguration;
                try
                {
                    XmlDocument channelConfigDoc = new XmlDocument();
                    channelConfigDoc.LoadXml(kpiAlertChannelConfig);
                    channelSettings = channelConfigDoc.FirstChild;
                }
                catch (XmlException ex)
                {
                }
            }
            //Return the non-null side if one of the sides is null
            if (triggerSettings == null && channelSettings != null)
                return channelSettings.OuterXml;
            if (triggerSettings != null && channelSettings == null)
                return triggerSettings.OuterXml;
            //return empty string if both are null
            if (triggerSettings == null && channelSettings == null)
                return string.Empty;
            //Merge otherwise
            //Merge Attributes
            foreach (XmlAttribute attribute in triggerSettings.Attributes)
            {
                if (channelSettings.Attributes[attribute.Name] != null)
                    channelSettings.Attributes[attribute.Name].Value = attribute.Value;
                else
                    channelSettings.Attributes.Append((XmlAttribute)channelSettings.OwnerDocument.ImportNode(attribute, true));
            }
            //Merge Text Node if one exists
            XmlNode triggerText = triggerSettings.SelectSingleNode("text()");
            XmlNode channelText = channelSettings.SelectSingleNode("text()");
            if (channelText == null)
            {
                if (triggerText != null)
                    channelSettings.AppendChild(channelSettings.OwnerDocument.ImportNode(triggerText, true));
            }
            else if (triggerText != null)
                channelText.Value = triggerText.Value;

            // channelSettings lives in a document parsed during this call. The channel's stored
            // string only changes through the assignment in mergeChannelConfigurations.
            result = channelSettings.OuterXml;
            return result;
        }
        #endregion
    }
}
