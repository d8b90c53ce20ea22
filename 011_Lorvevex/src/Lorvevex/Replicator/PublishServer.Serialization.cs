/*
 * Exports a publish server's configuration as one XML element tree and applies such a tree back
 * onto the server. On export, a root WebApplication element is built with identity attributes, a
 * WebAppSettings block of name/value Setting elements, and the Connections, Groups, MapFamilies
 * and Classifications sections, each made by a helper or by the child collection itself. Import
 * runs the base import first, then each section in a fixed order: web app settings, connections,
 * groups, classifications, map families. Each section is applied only when its flag in the import
 * Hashtable is present and true. Groups look up connections by name in Servers, so connections
 * imported in the same pass are already there when group members are matched.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.DirectoryServices;
using System.Linq;
using System.Web;
using System.ServiceProcess;

using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Replicator.ArchiveEventLogging.Configurations;
using Brabefen.Entities;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    // The Publish Server Object Class
    /// <summary>
    /// Represents a Publish Server object.  This object is used to represent a Publish Server and its Connection Manager
    /// </summary>
    public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
    {
        #region Serialization Methods

        /// <summary>
        /// Provides for the sequentialized output of a string result which represents the toplevel collection
        /// of replication objects as defined by the business rules.
        /// </summary>
        /// <param name="XmlDocument">Specifies the output <see cref="System.Xml.XmlDocument" />.</param>
        /// <param name="ExportSettings">Specifies the <see cref="System.Collections.Hashtable" /> that defines how
        /// the export process is to invoke the behaviors.</param>
        /// <returns>A <see cref="System.Xml.XmlElement" /> that represents the serialized form of the replication object.
        /// </returns>
        public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            // Vars
            XmlElement XmlRoot, WebAppSettingsNode, ConnectionsNode, ReplicationGroupsNode, ReplicationMapFamiliesNode, ClassificationsNode;

            // Element Declarations
            XmlRoot = XmlDocument.CreateElement("WebApplication", VERSIONNAMESPACE);

            // The url, webapplicationid, name and remoteid attributes sit on the root element
            // itself; on import, name and remoteid are read back from the WebAppSettings node's
            // parent, which is this root.
            XmlAttribute webAppUrl = XmlDocument.CreateAttribute("url");
            webAppUrl.Value = Url;
            XmlRoot.Attributes.Append(webAppUrl);

            // Attribute Declarations
            XmlAttribute webAppGuid = XmlDocument.CreateAttribute("webapplicationid");
            webAppGuid.Value = ID.ToString();
            XmlRoot.Attributes.Append(webAppGuid);

            XmlAttribute NameAttribute = XmlDocument.CreateAttribute("name");
            NameAttribute.Value = this.Name;
            XmlRoot.Attributes.Append(NameAttribute);

            XmlAttribute RemoteIDAttribute = XmlDocument.CreateAttribute("remoteid");
            RemoteIDAttribute.Value = this.RemoteID.ToString();
            XmlRoot.Attributes.Append(RemoteIDAttribute);
            

            // Every setting becomes a Setting element with a name and a value. The import side
            // looks each one up with Rep:Setting[@name='...'] and reads its value attribute, so
            // any name changed here must also change there. For example, PackageProcessing maps
            // back to ProcessQueueItems and RemapSiteOwner maps back to ReMapUserToSiteOwner.
            WebAppSettingsNode = XmlDocument.CreateElement("WebAppSettings", VERSIONNAMESPACE);

            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "EnableReplicator", Enabled.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "CaptureEvents", CaptureEvents.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "PackageProcessing", ProcessQueueItems.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "RemapDomain", ReMapDomain.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "RemapDomainName", ReMapDomainName));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "RemapUserLookup", ReMapUserLookup.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "RemapSiteOwner", ReMapUserToSiteOwner.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "RetainCompletedPackages", PackageRetention.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "ReplicatedEventsHistorySize", ReplicatedEventsHistorySizeDays.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "CachePath", CachePath));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "PackageDataPath", PackageDataPath));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "RemoteExportPath", RemoteExportPath.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "Username", RemoteUserName));
            // The password is always written empty. If RemoteExportPath is true, importing this
            // file unchanged throws, because the import requires a non-empty RemotePassword in
            // that case.
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "Password", string.Empty));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "ArchiveEventLogType", ArchiveEventLogType.ToString()));
            // The archive log configuration is exported as its configuration string. On import, an
            // empty value is skipped, so the target keeps its current configuration.
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "ArchiveEventLogConfiguration", ArchiveEventLogConfiguration.ArchiveEventLoggingConfigurationString));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "ClearReplicatedEventsIntervalType", ClearReplicatedEventsIntervalType.ToString()));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "ReplicatedEventsHistorySizeLogs", ReplicatedEventsHistorySizeLogs.ToString()));
            // The PassPhrase element is emitted only when a pass phrase is set, and always with an
            // empty value. On import, a present PassPhrase node with an empty value throws, so a
            // value must be filled in before importing.
            if (string.IsNullOrEmpty(PassPhrase) == false)
                WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "PassPhrase", string.Empty));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "TypeName", TypeName));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "AssemblyName", AssemblyName));
            WebAppSettingsNode.AppendChild(CreateSettingElement(XmlDocument, "Configuration", Configuration));

            XmlRoot.AppendChild(WebAppSettingsNode);

            // Connections are written before groups and map families, matching the import order
            // that lets groups resolve member connections by name.
            ReplicatorWriteVerbose.WriteVerbose("Begin processing Replication Connections.");
            ConnectionsNode = XmlDocument.CreateElement("Connections", VERSIONNAMESPACE);
            foreach (Server currentServer in Servers)
            {
                // Verbose progress is written per connection, so a failure inside
                // CreateConnectionElement shows which connection was being processed.
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Processing Replication Connection, {0}...........", currentServer.Name));
                ConnectionsNode.AppendChild(CreateConnectionElement(XmlDocument, currentServer));
                ReplicatorWriteVerbose.WriteVerbose("Complete.");
            }
            ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing Replication Connections.");

            XmlRoot.AppendChild(ConnectionsNode);

            ReplicatorWriteVerbose.WriteVerbose("Begin processing Replication Groups.");
            // One child element is made per group, in the collection's enumeration order.
            ReplicationGroupsNode = XmlDocument.CreateElement("Groups", VERSIONNAMESPACE);
            foreach (Lorvevex.Replicator.ReplicationGroup grp in this.ReplicationGroups)
            {
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Processing Replication Group, {0}...........", grp.Name));
                ReplicationGroupsNode.AppendChild(CreateGroupElement(XmlDocument, grp));
                ReplicatorWriteVerbose.WriteVerbose("Complete.");
            }

            // The defaultgroup attribute is best effort. If reading the default group's name
            // throws, for instance because there is none, the attribute is left off and the export
            // continues.
            try
            {
                XmlAttribute DefaultCollectionAttribute = XmlDocument.CreateAttribute("defaultgroup");
                DefaultCollectionAttribute.Value = ReplicationGroups.DefaultReplicationGroup.Name;
                ReplicationGroupsNode.Attributes.Append(DefaultCollectionAttribute);
            }
            catch { }

            ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing Replication Groups.");

            XmlRoot.AppendChild(ReplicationGroupsNode);

            ReplicatorWriteVerbose.WriteVerbose("Begin processing Replication Map Families.");
            // Map families use AllReplicationMapFamilies and receive the caller's ExportSettings,
            // so export options reach each family's element builder.
            ReplicationMapFamiliesNode = XmlDocument.CreateElement("MapFamilies", VERSIONNAMESPACE);
            foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mapFamily in this.AllReplicationMapFamilies)
            {
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Processing Replication Map Family, {0}...........", mapFamily.Name));
                ReplicationMapFamiliesNode.AppendChild(CreateMapFamilyElement(XmlDocument, mapFamily, ExportSettings));
                ReplicatorWriteVerbose.WriteVerbose("Complete.");
            }
            ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing Replication Map Families.");

            XmlRoot.AppendChild(ReplicationMapFamiliesNode);

            ReplicatorWriteVerbose.WriteVerbose("Begin processing classifications.");
            // The classifications collection builds its own section. A null result means nothing
            // is appended, and the root then has no Classifications child.
            ClassificationsNode = Classifications.ExportSettings(XmlDocument, ExportSettings);
            if (ClassificationsNode != null)
                XmlRoot.AppendChild(ClassificationsNode);
            ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing classifications.");
            // Return Element
            return XmlRoot;
        }

        /// <summary>
        /// Provides for the sequenialized import of the input <see cref="System.Xml.XmlNode" /> to the provider.
        /// </summary>
        /// <param name="xmlNS">Specifies the <see cref="System.Xml.XmlNamespaceManager" />.</param>
        /// <param name="Node">Specifies the <see cref="System.Xml.XmlNode" /> which represents the serialized form of
        /// the replication object.</param>
        /// <param name="ImportSettings">Specifies the <see cref="System.Collections.Hashtable" /> that defines how the
        /// import is to override the source and use defaults in cases of conflicts.</param>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            // The base import runs before any section here, so whatever it applies is in place
            // before the web app settings are read.
            base.ImportSettings(xmlNS, Node, ImportSettings);

            // Each section node is fetched unconditionally, but applied only when the flag key
            // exists and its value is true. The value is unboxed as bool, so a non-bool entry
            // under a flag key fails the cast. For example, a table holding only the connections
            // flag as true imports connections alone.
            XmlNode WebAppSettings = RetrieveChildNodeFromNode(xmlNS, "Rep:WebAppSettings", Node);
            if (ImportSettings.Contains(IMPORTSETTING_PROCESSWEBAPPSETTINGS) && (bool)ImportSettings[IMPORTSETTING_PROCESSWEBAPPSETTINGS] == true)
                ApplyConfigureWebAppSettings(xmlNS, WebAppSettings, ImportSettings);

            // Connections are imported before groups, because ConfigureGroups resolves member and
            // template server names through Servers.GetServerByName.
            XmlNode ConnectionsNode = RetrieveChildNodeFromNode(xmlNS, "Rep:Connections", Node);
            if (ImportSettings.Contains(IMPORTSETTING_PROCESSCONNECTIONS) && (bool)ImportSettings[IMPORTSETTING_PROCESSCONNECTIONS] == true)
                ConfigureConnections(xmlNS, ConnectionsNode, ImportSettings);

            // ConfigureGroups is given no ImportSettings; it also handles a missing Groups node by
            // creating default groups.
            XmlNode ReplicationGroupsNode = RetrieveChildNodeFromNode(xmlNS, "Rep:Groups", Node);
            if (ImportSettings.Contains(IMPORTSETTING_PROCESSGROUPS) && (bool)ImportSettings[IMPORTSETTING_PROCESSGROUPS] == true)
                ConfigureGroups(xmlNS, ReplicationGroupsNode);

            // Classifications are applied after groups and before map families, following the
            // order of the calls here.
            XmlNode ClassificationsNode = RetrieveChildNodeFromNode(xmlNS, "Rep:Classifications", Node);
            if (ImportSettings.Contains(IMPORTSETTING_PROCESSCLASSIFICATIONS) && (bool)ImportSettings[IMPORTSETTING_PROCESSCLASSIFICATIONS] == true)
                Classifications.ImportSettings(xmlNS, ClassificationsNode, ImportSettings);

            // Map families come last, after connections and groups have been configured.
            XmlNode ReplicationMapFamiliesNode = RetrieveChildNodeFromNode(xmlNS, "Rep:MapFamilies", Node);
            if (ImportSettings.Contains(IMPORTSETTING_PROCESSMAPFAMILIES) && (bool)ImportSettings[IMPORTSETTING_PROCESSMAPFAMILIES] == true)
                ConfigureMapFamilies(xmlNS, ReplicationMapFamiliesNode, ImportSettings);

            ReplicatorWriteVerbose.WriteVerbose("Complete.");
        }

        /// <summary>
        /// Applies the new configuration in the <see cref="System.Xml.XmlNamespaceManager" /> to the object.
        /// </summary>
        /// <param name="webAppSettings">Specifies the <see cref="System.Xml.XmlNode" /> representing the new configuration settings.</param>
        /// <param name="ImportSettings">Specifies the <see cref="System.Collections.Hashtable" /> that defines how the
        /// import is to override the source and use defaults in cases of conflicts.</param>
        private void ApplyConfigureWebAppSettings(XmlNamespaceManager xmlNS, XmlNode webAppSettings, Hashtable ImportSettings)
        {
            //Check for WebAppSettings
            if (webAppSettings != null)
            {
                // Name and remoteid are root attributes, hence the read from ParentNode instead of
                // a Setting child.
                this.retrieveSettingAndSet<string>("name", "Name", webAppSettings.ParentNode);

                // This message uses the name just imported, not the previous one.
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Applying Web Application settings for {0}.", this.Name));

                // The imported remote ID is set first, then optionally replaced below.
                this.retrieveSettingAndSet<Guid>("remoteid", "RemoteID", webAppSettings.ParentNode);
                // Only the presence of this key is checked, not its value. With the key present,
                // the server's own ID replaces whatever remoteid the file carried.
                if (ImportSettings.Contains(IMPORTSETTING_USEWEBAPPIDASREMOTEID))
                    this.RemoteID = this.ID;

                // Each call reads the value attribute of one Setting child and passes the target
                // property name as a string. A property rename must also update that string, or
                // the setting will not land.
                this.retrieveSettingAndSet<bool>("value", "Enabled", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EnableReplicator']", webAppSettings));
                this.retrieveSettingAndSet<bool>("value", "CaptureEvents", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='CaptureEvents']", webAppSettings));
                this.retrieveSettingAndSet<bool>("value", "ProcessQueueItems", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='PackageProcessing']", webAppSettings));

                this.retrieveSettingAndSet<bool>("value", "ReMapDomain", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RemapDomain']", webAppSettings));
                this.retrieveSettingAndSet<string>("value", "ReMapDomainName", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RemapDomainName']", webAppSettings));

                this.retrieveSettingAndSet<bool>("value", "ReMapUserLookup", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RemapUserLookup']", webAppSettings));
                this.retrieveSettingAndSet<bool>("value", "ReMapUserToSiteOwner", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RemapSiteOwner']", webAppSettings));

                // Enum-typed settings go through the same helper with the enum as the type
                // argument, so the text must match a member of PackageCompletedRetention.
                this.retrieveSettingAndSet<PublishServer.PackageCompletedRetention>("value", "PackageRetention", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RetainCompletedPackages']", webAppSettings));

                this.retrieveSettingAndSet<int>("value", "ReplicatedEventsHistorySize", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ReplicatedEventsHistorySize']", webAppSettings));
                this.retrieveSettingAndSet<string>("value", "CachePath", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='CachePath']", webAppSettings));
                this.retrieveSettingAndSet<string>("value", "PackageDataPath", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='PackageDataPath']", webAppSettings));

                // RemoteExportPath is read as a bool here, matching the bool written by ToString
                // on export.
                this.retrieveSettingAndSet<bool>("value", "RemoteExportPath", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RemoteExportPath']", webAppSettings));
                this.retrieveSettingAndSet<string>("value", "RemoteUserName", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Username']", webAppSettings));
                // The export always writes Password empty, so this assigns the empty string unless
                // the file was edited before import.
                this.retrieveSettingAndSet<string>("value", "RemotePassword", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Password']", webAppSettings));

                this.retrieveSettingAndSet<PublishServer.ArchiveEventLoggingType>("value", "ArchiveEventLogType", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ArchiveEventLogType']", webAppSettings));
                // This is read without setting a property, then written directly to the row only
                // when non-empty, so an empty exported string leaves the current configuration
                // unchanged.
                string aelc = this.retrieveSetting<string>("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ArchiveEventLogConfiguration']", webAppSettings));
                if (!string.IsNullOrEmpty(aelc))
                    this.Row.ArchiveEventLogConfiguration = aelc;
                // Both event-history settings are applied here, the log count as int and the
                // interval type as an enum.
                this.retrieveSettingAndSet<int>("value", "ReplicatedEventsHistorySizeLogs", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ReplicatedEventsHistorySizeLogs']", webAppSettings));
                this.retrieveSettingAndSet<PublishServer.ClearEventLogIntervalType>("value", "ClearReplicatedEventsIntervalType", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ClearReplicatedEventsIntervalType']", webAppSettings));

                // The pass phrase is checked only when its Setting element exists. A file without
                // it leaves the current pass phrase untouched.
                XmlNode PassPhraseNode = RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='PassPhrase']", webAppSettings);
                if (PassPhraseNode != null)
                {
                    // After the set, an empty PassPhrase aborts the import with a localized error
                    // naming this web application.
                    this.retrieveSettingAndSet<string>("value", "PassPhrase", PassPhraseNode, true);
                    if (string.IsNullOrEmpty(this.PassPhrase))
                        throw new ReplicatorException(ResourceText.GetString("PASSPHRASE_MISSING_IMPORT_WEBAPP", this.Name));
                }

                // The Configuration text is applied last among the plain settings, before the
                // farm-template path override.
                this.retrieveSettingAndSet<string>("value", "Configuration", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Configuration']", webAppSettings));

                // Farm-template mode overrides the imported CachePath and PackageDataPath with
                // paths under the farm's default UNC root. With root R, CachePath becomes
                // R\<ID>\Cache\ and PackageDataPath becomes R\<ID>\Packages\.
                if (ImportSettings.Contains(IMPORTSETTING_USEFARMASTEMPLATE))
                {
                    string localPath = this.Replicator.uncDefaultPath.UNCPath;

                    // Set Cache and Package paths to farm defaults
                    this.CachePath = localPath + @"\" + this.ID.ToString() + @"\Cache\";
                    this.PackageDataPath = localPath + @"\" + this.ID.ToString() + @"\Packages\";
                }

                
                // These checks run after every setting has been applied and before Update, so a
                // failure here throws before anything is persisted by this method.
                if (this.RemoteExportPath == true && string.IsNullOrEmpty(this.RemotePassword))
                    throw new ReplicatorException(ResourceText.GetString("PASSWORD_MISSING_IMPORT_WEBAPP", this.Name));

                // RemapDomain with no domain name falls back to the current process user's domain,
                // from Environment.UserDomainName.
                if (this.ReMapDomain == true && string.IsNullOrEmpty(this.ReMapDomainName))
                    this.ReMapDomainName = Environment.UserDomainName;

                // Update is called before the virtual directory step, so the settings remain saved
                // even when that step fails below.
                this.Update();
                // Virtual directories are added only for an enabled server. A disabled import
                // skips the whole try block.
                if (this.Enabled)
                {
                    try
                    {
                        // With UAC detected, AddVirtualDirectories is called with false and a
                        // warning is logged; otherwise it is called with true.
                        if (IsUACEnabled())
                        {
                            AddVirtualDirectories(false);
                            ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("UAC_IS_ENABLED_WARNING"));
                        }
                        else
                            AddVirtualDirectories(true);
                    }
                    catch (Exception e)
                    {
                        // Any failure is logged under ConfigureWebApplication and then rethrown as
                        // a ReplicatorException that wraps the original as its inner exception.
                        ReplicatorException.LogException(e, "ConfigureWebApplication", ResourceText.GetString("ERR_UNABLE_TO_ADD_EXPORT_VIRTUAL_DIRECTORY_WEB_APP",@"_layouts/Lorvevex/Replicator/Export"));
                        throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_ADD_EXPORT_VIRTUAL_DIRECTORY_WEB_APP", @"_layouts/Lorvevex/Replicator/Export"), false, e);
                    } 
                }

                // This line is reached only when the web app settings node is present; a null node
                // makes the method do nothing.
                ReplicatorWriteVerbose.WriteVerbose("Complete.");
            }
        }
        /// <summary>
        /// Applies the new configuration in the <see cref="System.Xml.XmlNamespaceManager" /> to the colleciton of connections.
        /// </summary>
        /// <param name="xmlNS">Specifies the <see cref="System.Xml.XmlNamespaceManager" />.</param>
        /// <param name="connectionsNode">Specifies the <see cref="System.Xml.XmlNode" /> representing the new configuration settings.</param>
        /// <param name="ImportSettings">Specifies the <see cref="System.Collections.Hashtable" /> that defines how the
        /// import is to override the source and use defaults in cases of conflicts.</param>
        private void ConfigureConnections(XmlNamespaceManager xmlNS, XmlNode connectionsNode, Hashtable ImportSettings)
        {
            // A missing Connections node leaves existing connections as they are.
            if (connectionsNode != null)
            {
                ReplicatorWriteVerbose.WriteVerbose("Begin applying Replication Connection settings.....");
                // connections
                foreach (XmlNode connectionNode in connectionsNode.ChildNodes)
                {
                    // Each child is matched to an existing connection in a fixed order: positive
                    // Id, then name, then target web application ID. If none of these matches, a
                    // new connection is created.
                    int preferredID = this.retrieveSetting<int>("Id", connectionNode);
                    string serverName = this.retrieveSetting("name", connectionNode, true);
                    // An unset target web application ID reads as Guid.Empty, which skips the
                    // third lookup.
                    Guid targetWebAppID = this.retrieveSetting<Guid>("targetwebapplicationid", connectionNode);

                    Server connectServer = null;

                    // find preferredID
                    if (preferredID > 0)
                    {
                        // Only ReplicatorException is swallowed in these lookups. A miss of that
                        // kind falls through to the next lookup, while any other exception type
                        // stops the import.
                        try
                        {
                            connectServer = Servers[preferredID];
                        }
                        catch (ReplicatorException) { }
                    }

                    if (connectServer == null)
                    {
                        try
                        {
                            connectServer = this.Servers.GetServerByName(serverName);
                        }
                        catch (ReplicatorException) { }
                    }

                    // The remote virtual server lookup is tried only when the node carries a
                    // non-empty target ID and nothing has matched yet.
                    if (targetWebAppID != Guid.Empty && connectServer == null)
                    {
                        try
                        {
                            connectServer = this.Servers.GetServerByRemoteVirtualServerID(targetWebAppID);
                        }
                        catch (ReplicatorException) { }
                    }

                    // A new connection is created from the node's TypeName and AssemblyName, so
                    // unmatched nodes must carry both.
                    if (connectServer == null)
                    {
                        string typeName = this.retrieveSetting<string>("TypeName", connectionNode);
                        string assemblyName = this.retrieveSetting<string>("AssemblyName", connectionNode);

                        connectServer = this.Servers.Add(typeName, assemblyName);
                    }
                    // Found or newly created, the connection then imports its own settings from
                    // the same node.
                    connectServer.ImportSettings(xmlNS, connectionNode, ImportSettings);
                     
                }

                ReplicatorWriteVerbose.WriteVerbose("Complete.");
            }
        }
        /// <summary>
        /// Applies the new configuration in the <see cref="System.Xml.XmlNamespaceManager" /> to the collection of groups.
        /// </summary>
        /// <param name="xmlNS">Specifies the <see cref="System.Xml.XmlNamespaceManager" />.</param>
        /// <param name="groupsNode">Specifies the <see cref="System.Xml.XmlNode" /> representing the new configuration settings.</param>
        private void ConfigureGroups(XmlNamespaceManager xmlNS, XmlNode groupsNode)
        {
            // The else branch at the end handles a missing Groups node by creating default groups
            // instead of leaving groups unchanged.
            if (groupsNode != null)
            {
                ReplicatorWriteVerbose.WriteVerbose("Begin applying Replication Group settings.....");
                // groups
                foreach (XmlNode groupNode in groupsNode.ChildNodes)
                {
                    Guid preferredID = Guid.Empty;
                    string groupName = string.Empty;

                    // Groups are matched by Id first, then by Name, and a new group is added when
                    // neither finds one. Every failed lookup is swallowed.
                    preferredID = this.retrieveSetting<Guid>("Id", groupNode);
                    groupName = this.retrieveSetting<string>("Name", groupNode);

                    ReplicationGroup group = null;

                    // find preferredID
                    try { group = this.ReplicationGroups[preferredID]; }
                    catch { }

                    if (group == null)
                    {
                        try { group = this.ReplicationGroups[groupName]; }
                        catch { }
                    }

                    if (group == null)
                        group = this.ReplicationGroups.Add();

                    try
                    {
                        // Mode is assigned only if reading the setting succeeds. A missing or
                        // unparsable Mode leaves the group's existing mode in place, so Adaptive
                        // here is never applied on its own.
                        Lorvevex.Replicator.ReplicationGroup.ReplicationMode mode = ReplicationGroup.ReplicationMode.Adaptive;
                        mode = this.retrieveSetting<ReplicationGroup.ReplicationMode>("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Mode']", groupNode, true), true);
                        group.Mode = mode;
                    }
                    catch { }
                    // Get Template Server ID from Server Name
                    try
                    {
                        string templateServerName = string.Empty;
                        // The template server is stored by ServerID, resolved from its name. An
                        // unknown name or a missing attribute leaves TemplateServerId unchanged.
                        templateServerName = this.retrieveSetting<string>("TemplateServer", groupNode, true);
                        group.TemplateServerId = (Servers.GetServerByName(templateServerName)).ServerID;
                    }
                    catch { }
                    try
                    {
                        // AutoAddNewConnections and CustomBinding use bool.Parse inside their own
                        // try blocks. A missing node or text other than true or false leaves the
                        // current value.
                        bool aac = bool.Parse(this.retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='AutoAddNewConnections']", groupNode, true), true));
                        group.AutoAddNewConnections = aac;
                    }
                    catch { }
                    try
                    {
                        bool sudp = bool.Parse(this.retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='CustomBinding']", groupNode, true), true));
                        group.AllowCustomBinding = sudp;
                    }
                    catch { }

                    // The name is overwritten only when the file supplies one, so a group matched
                    // by Id keeps its name if Name is empty.
                    if (string.IsNullOrEmpty(groupName) == false)
                        group.Name = groupName;

                    // Membership is synced only when a GroupMembers node exists; without it the
                    // members are left untouched.
                    XmlNode groupMemberNodes = RetrieveChildNodeFromNode(xmlNS, "Rep:GroupMembers", groupNode);
                    //remove old group members
                    if (groupMemberNodes != null)
                    {
                        // First pass: every existing member whose server name is not listed is
                        // deleted. The Members lookup and the delete share one try, so servers
                        // that are not members are skipped.
                        foreach (Server members in Servers)
                        {
                            ReplicationGroupMember replGroupMember = null;
                            try
                            {
                                replGroupMember = group.Members[members.ServerID];
                                bool deleteGroupMember = false;
                                foreach (XmlNode groupMember in groupMemberNodes.ChildNodes)
                                {
                                    // Listed names are compared with the server name by ordinal,
                                    // case-sensitive Equals.
                                    string connectionName = this.retrieveSetting("value", groupMember, true);
                                    if (connectionName.Equals(members.Name))
                                    {
                                        deleteGroupMember = true;
                                        break;
                                    }
                                    
                                }
                                if(replGroupMember != null && deleteGroupMember == false)
                                   group.Members[members.ServerID].Delete();
                            }
                            catch { }
                        }
                        // add the group members back in
                        foreach (XmlNode groupMemberNode in groupMemberNodes.ChildNodes)
                        {
                            string connectionName = this.retrieveSetting("value", groupMemberNode, true);
                            try
                            {
                                Server connectionServer = this.Servers.GetServerByName(connectionName);

                                if (group.Members.Contains(connectionServer) == false)
                                    group.Members.Add(connectionServer);
                            }
                            catch
                            {
                                // An unknown connection name is reported on standard error, and
                                // the remaining names are still processed.
                                Console.Error.WriteLine("Error adding Replication Connection to Group. Server " + connectionName + " does not exist.");
                            }
                        }
                    }

                    // Each group is saved as soon as it is configured, before the next group node
                    // is read.
                    group.Update();
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Group, {0}, updated successfully", group.Name));
                }

                // set the default group
                string defaultGroupName = string.Empty;
                // The default group is set after the loop, so a group created or renamed by this
                // import can be chosen by name.
                defaultGroupName = this.retrieveSetting<string>("defaultgroup", groupsNode);

                if (string.IsNullOrEmpty(defaultGroupName) == false)
                    this.ReplicationGroups.DefaultReplicationGroup = this.ReplicationGroups[defaultGroupName];

                ReplicatorWriteVerbose.WriteVerbose("Complete.");

            }
            else
            {
                // With no Groups node, default groups are created through the collection's own
                // routine.
                this.ReplicationGroups.createDefaultReplicationGroups();
                ReplicatorWriteVerbose.WriteVerbose("Create default Replication Group.");
            }
        }
        /// <summary>
        /// Applies the new configuration in the <see cref="System.Xml.XmlNamespaceManager" /> to the collection of map families.
        /// </summary>
        /// <param name="xmlNS">Specifies the <see cref="System.Xml.XmlNamespaceManager" />.</param>
        /// <param name="mapFamiliesNode">Specifies the <see cref="System.Xml.XmlNode" /> representing the new configuration settings.</param>
        /// <param name="ImportSettings">Specifies the <see cref="System.Collections.Hashtable" /> that defines how the
        /// import is to override the source and use defaults in cases of conflicts.</param>
        private void ConfigureMapFamilies(XmlNamespaceManager xmlNS, XmlNode mapFamiliesNode, Hashtable ImportSettings)
        {
            // A missing MapFamilies node leaves existing map families as they are.
            if (mapFamiliesNode != null)
            {
                ReplicatorWriteVerbose.WriteVerbose("Begin applying Replication Map Family settings.....");
                // map families
                foreach (XmlNode mapFamilyNode in mapFamiliesNode.ChildNodes)
                {
                    // Name, Scope and RootReplicationUrl are read with the extra true flag.
                    // ContainerId is read inside a try, so its absence leaves the container ID
                    // empty.
                    string mapFamilyName = this.retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Name']", mapFamilyNode, true), true);
                    string mapFamilyContainerId = string.Empty;

                    try
                    {
                        mapFamilyContainerId = this.retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ContainerId']", mapFamilyNode));
                    }
                    catch { }
                    Guid mapFamilyID = this.retrieveSetting<Guid>("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Id']", mapFamilyNode));
                    Guid localFamilyId = this.retrieveSetting<Guid>("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='LocalFamilyId']", mapFamilyNode));

                    string scope = this.retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Scope']", mapFamilyNode, true), true);
                    string rootReplicationUrl = this.retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='RootReplicationUrl']", mapFamilyNode, true), true);

                    // The root URL is passed through GetLocalFarmUrlVariant with the farm-template
                    // flag before it is used to find or create the container.
                    rootReplicationUrl = GetLocalFarmUrlVariant(ImportSettings.Contains(IMPORTSETTING_USEFARMASTEMPLATE), rootReplicationUrl);

                    IReplicationMapFamily replMapFamily = null;
                    // Existing families are matched in order: local family ID, container ID, name,
                    // then family ID. Each lookup's failure is swallowed and the next one is
                    // tried.
                    try
                    {
                        replMapFamily = this.AllReplicationMapFamilies.GetMapFamilyByLocalId(localFamilyId);
                    }
                    catch { }

                    if (replMapFamily == null)
                    {
                        try
                        {
                            replMapFamily = this.AllReplicationMapFamilies.GetMapFamilyByContainerId(mapFamilyContainerId);
                        }
                        catch { }
                    }

                    if (replMapFamily == null)
                    {
                        try
                        {
                            replMapFamily = this.AllReplicationMapFamilies[mapFamilyName];
                        }
                        catch { }
                    }
                    if (replMapFamily == null)
                    {
                        try
                        {
                            replMapFamily = this.AllReplicationMapFamilies.GetMapFamily(mapFamilyID);
                        }
                        catch { }
                    }

                    // A new family is created only when all four lookups miss. Its scope is mapped
                    // case-insensitively for the three known names.
                    if (replMapFamily == null)
                    {
                        LogicalContainerType logicalContainerType = (LogicalContainerType)(-1);
                        switch (scope.ToLower())
                        {
                            case "webapplication":
                                logicalContainerType = LogicalContainerType.WebApplication;
                                break;
                            case "sitecollection":
                                logicalContainerType = LogicalContainerType.SiteCollection;
                                break;
                            case "website":
                                logicalContainerType = LogicalContainerType.WebSite;
                                break;
                            default:
                                // Any other scope text goes to Enum.Parse, which is case-sensitive
                                // and throws for names that are not members of
                                // LogicalContainerType.
                                logicalContainerType = (LogicalContainerType)System.Enum.Parse(typeof(LogicalContainerType), scope);
                                break;
                        }

                        try
                        {
                            // The container entity is fetched by the root URL and scope, and the
                            // new family is added under the file's family ID. Only
                            // ReplicatorException is caught, and it is rethrown.
                            IEntity newMapFamilyContainer = this.Connection.FetchEntityByURL(null, rootReplicationUrl, logicalContainerType, true);
                            replMapFamily = AllReplicationMapFamilies.Add(mapFamilyID, newMapFamilyContainer);
                        }
                        catch (ReplicatorException re)
                        {
                            throw re;    
                        }
                    }

                    // Found or new, the family then has its detailed settings applied from the
                    // same node, with the import options passed along.
                    ApplyReplicationMapFamilySettings(replMapFamily, xmlNS, mapFamilyNode, ImportSettings);

                }

                // This completion message is written only after every map family node has been
                // processed without an exception.
                ReplicatorWriteVerbose.WriteVerbose("Complete.");

            }
        }


        #endregion
    }

}
