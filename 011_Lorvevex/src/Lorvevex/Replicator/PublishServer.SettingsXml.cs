/*
 * Copies replication settings between live replicator objects and an XML settings document. On
 * import, ApplyReplicationMapFamilySettings reads the Rep:Setting children of a map family node,
 * sets and saves the family, then passes the root map node and each customized map node to
 * ApplyReplicationMapSettings. That method sets the map flags, adds missing destination servers,
 * rebuilds the selected events and imports rules before saving the map. On export,
 * CreateConnectionElement, CreateGroupElement and CreateMapFamilyElement build elements in
 * VERSIONNAMESPACE. The family's Interval setting is written in the same value-plus-attributes
 * shape that the import reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Brabefen.Entities;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Licensing;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using System.Xml;
using System.Collections;
using System.Security.Principal;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Lorvevex.Replicator
{
    public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
    {
        /// <summary>
        /// Applies one MapFamily node to an existing family and then to its maps. The family is
        /// saved before its maps are processed, so the maps see the new group and schedule.
        /// </summary>
        private void ApplyReplicationMapFamilySettings(Brabefen.Replicator.Interfaces.IReplicationMapFamily repMapFamily, XmlNamespaceManager xmlNS, XmlNode mapFamilyNode, Hashtable ImportSettings)
        {
            // Name, Group, Enabled and the Interval parts are all parsed before any property is
            // assigned. If bool.Parse or TimeSpan.Parse throws, the exception leaves the method
            // and the family is unchanged.
            string sName = retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Name']", mapFamilyNode, true), true);
            string sReplicationGroup = retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Group']", mapFamilyNode, true), true);

            bool bEnabled = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Enabled']", mapFamilyNode, true), true));
            // The Interval value attribute is True when the family was exported with an Immediate
            // schedule. It is not a manual flag despite the variable's name.
            bool bManuallyStart = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Interval']", mapFamilyNode, true), true));
            bool bManualValue = bool.Parse(retrieveSetting("manualValue", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Interval']", mapFamilyNode, true), true));
            // The manualInterval attribute holds a TimeSpan string. For example, "01:30:00" parses
            // to 1.5 hours, which becomes 5400 seconds further down.
            TimeSpan tsInterval = TimeSpan.Parse(retrieveSetting("manualInterval", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Interval']", mapFamilyNode, true), true));

            try
            {
                // MaxEventCount and Classification share one try block. If MaxEventCount fails to
                // parse, Classification is skipped too, and both keep their current values.
                repMapFamily.MaxEventCount = short.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='MaxEventCount']", mapFamilyNode, true), true));
                ((ReplicationMapFamily)repMapFamily).Classification = this.Classifications[retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Classification']", mapFamilyNode, true), true)];
            }
            catch { }

			// If PackageFileFormat is absent or is not a PackageFormat name, the exception is
			// swallowed and the family keeps its current format.
			try { repMapFamily.PackageFileFormat = (Brabefen.Replicator.Interfaces.PackageFormat)Enum.Parse(typeof(Brabefen.Replicator.Interfaces.PackageFormat), retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='PackageFileFormat']", mapFamilyNode, true), true)); } catch { }

            ReplicationScheduleType scheduleType = ReplicationScheduleType.Immediate;
            // The scheduleType attribute stays Immediate when it is absent or unparsable. It is
            // only used in the final else branch below.
            try { scheduleType = (ReplicationScheduleType)Enum.Parse(typeof(ReplicationScheduleType), retrieveSetting("scheduleType", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Interval']", mapFamilyNode, true), true)); } catch { }

            repMapFamily.Name = sName;
            repMapFamily.Enabled = bEnabled;

            ReplicationGroup repGroup = null;
            // If the named group cannot be fetched, the family falls back to the group named by
            // the DEFAULT_REPLICATION_GROUP_NAME resource. An exception from that fallback lookup
            // is not caught.
            try { repGroup = this.ReplicationGroups[sReplicationGroup]; } catch { repGroup = this.ReplicationGroups[ResourceText.GetString("DEFAULT_REPLICATION_GROUP_NAME")]; }
            repMapFamily.ReplicationGroup = repGroup;

            // The branches are checked in order, so the first true flag wins. Interval True gives
            // Immediate. Otherwise manualValue True gives Manual. Otherwise the schedule is set to
            // the interval in seconds, with the type taken from the attribute. For example, False,
            // False, "00:10:00", "Scheduled" gives 600 seconds.
            if (bManuallyStart)
            {
                repMapFamily.ScheduleType = ReplicationScheduleType.Immediate;
            }
            else if (bManualValue)
            {
                repMapFamily.ScheduleType = ReplicationScheduleType.Manual;
            }
            else
            {
                repMapFamily.ReplicationSchedule = (int)tsInterval.TotalSeconds;
                repMapFamily.ScheduleType = scheduleType;
            }

            // IsPaused is read with the required flags set to false, so this lookup is optional,
            // unlike the settings above.
            bool bIsPaused = retrieveSetting<bool>("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='IsPaused']", mapFamilyNode, false), false);
            repMapFamily.IsPaused = bIsPaused;

            // A failed save is logged and written verbosely, but the import still goes on to the
            // maps.
            try
            {
                ((ReplicationMapFamily)repMapFamily).SystemUpdate(false);
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Map Family, {0}, updated successfully", repMapFamily.Name));
            }
            catch (Exception ex)
            {
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Error updating Map Family, {0}: {1}", repMapFamily.Name, ex.Message));
                ReplicatorException.LogErrorException(ex);
            }

            XmlNode replicationMapNode = RetrieveChildNodeFromNode(xmlNS, "Rep:RootReplicationMap/Rep:ReplicationMap", mapFamilyNode, true);
            // The family Id is passed as the root map's target ID. ApplyReplicationMapSettings
            // therefore gives the root map the family's Id whenever the two differ and the Id is
            // not empty.
            ApplyReplicationMapSettings((ReplicationMap)repMapFamily.RootReplicationMap, repMapFamily.Id, xmlNS, replicationMapNode, ImportSettings);

            // SelectSingleNode returns null when there is no CustomizedReplicationMaps element. In
            // that case reading ChildNodes throws, and the remaining import stops.
            XmlNodeList customReplicationMaps = mapFamilyNode.SelectSingleNode("Rep:CustomizedReplicationMaps", xmlNS).ChildNodes;
            foreach (XmlNode customReplicationMapNode in customReplicationMaps)
            {
                // Id is optional here. An empty Guid tells ApplyReplicationMapSettings to keep the
                // map's current ID.
                Guid replicationMapId = this.retrieveSetting<Guid>("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Id']", customReplicationMapNode, false), false);

                string sReplicationUrl = retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Url']", customReplicationMapNode, true), true);

                string sCustomReplicationMapType = retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Scope']", customReplicationMapNode, true), true);
                // Spaces are stripped so that a display form such as "Site Collection" parses as
                // the SiteCollection enum name. A name that is still unknown makes Enum.Parse
                // throw and ends the loop.
                sCustomReplicationMapType = sCustomReplicationMapType.Replace(" ", "");

                // The container type starts at -1 and keeps that value only if the parsed map type
                // has no case in the switch below.
                LogicalContainerType ReplicationMapType = unchecked((LogicalContainerType)(-1));
                ReplicationMap.ReplicationMapType repMapType = (ReplicationMap.ReplicationMapType)Enum.Parse(typeof(ReplicationMap.ReplicationMapType), sCustomReplicationMapType);
                switch (repMapType)
                {
                    // An Invalid scope is treated the same as WebApplication when looking up the
                    // entity.
                    case ReplicationMap.ReplicationMapType.Invalid:
                        ReplicationMapType = LogicalContainerType.WebApplication;
                        break;
                    case ReplicationMap.ReplicationMapType.WebApplication:
                        ReplicationMapType = LogicalContainerType.WebApplication;
                        break;
                    case ReplicationMap.ReplicationMapType.SiteCollection:
                        ReplicationMapType = LogicalContainerType.SiteCollection;
                        break;
                    case ReplicationMap.ReplicationMapType.WebSite:
                        ReplicationMapType = LogicalContainerType.WebSite;
                        break;
                    case ReplicationMap.ReplicationMapType.List:
                        ReplicationMapType = LogicalContainerType.List;
                        break;
                    case ReplicationMap.ReplicationMapType.Folder:
                        ReplicationMapType = LogicalContainerType.Folder;
                        break;
                }

                // The URL is resolved to an entity of the mapped container type. If no entity is
                // found, this customized map is skipped without any message.
                IEntity ent = this.Connection.FetchEntityByURL(null, sReplicationUrl, ReplicationMapType, false);
                if (ent != null)
                {
                    // The map is fetched for the entity within this family and then receives the
                    // same settings treatment as the root map.
                    ReplicationMap repMap = (ReplicationMap)this.Connection.FetchMapByEntityContainer(ent, repMapFamily.Id, false);
                    ApplyReplicationMapSettings(repMap, replicationMapId, xmlNS, customReplicationMapNode, ImportSettings);
                }
            }
        }

        /// <summary>
        /// Applies one ReplicationMap node to an existing map. Enabled, InheritParentSettings,
        /// EnableFullReplication and ColumnMatching are required, and bool.Parse throws on each
        /// before the map is changed.
        /// </summary>
        private void ApplyReplicationMapSettings(ReplicationMap repMap, Guid ReplicationMapId, XmlNamespaceManager xmlNS, XmlNode replicationMapNode, Hashtable ImportSettings)
        {
            bool bEnabled = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='Enabled']", replicationMapNode, true), true));
            bool bInheritParentSettings = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='InheritParentSettings']", replicationMapNode, true), true));
            bool bFullReplication = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='EnableFullReplication']", replicationMapNode, true), true));

            bool bAllowCustomBinding = false;
            // Tries the AllowsCustomBinding spelling first and then AllowCustomBinding. If neither
            // parses, the flag stays false.
            try { bAllowCustomBinding = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='AllowsCustomBinding']", replicationMapNode, true), true)); } catch { try { bAllowCustomBinding = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='AllowCustomBinding']", replicationMapNode, true), true)); } catch { } }

            bool bColumnMatching = bool.Parse(retrieveSetting("value", RetrieveChildNodeFromNode(xmlNS, "Rep:Setting[@name='ColumnMatching']", replicationMapNode, true), true));

            // The map is only re-identified when the XML supplies a non-empty ID that differs from
            // the current one.
            if (ReplicationMapId != Guid.Empty && repMap.ID != ReplicationMapId)
            {
                repMap.ID = ReplicationMapId;
            }
            repMap.Enabled = bEnabled;
            repMap.InheritParentSettings = bInheritParentSettings;
            repMap.FullReplication = bFullReplication;
            repMap.ColumnMatching = bColumnMatching;

            // apply farms
            XmlNode repMapServer = RetrieveChildNodeFromNode(xmlNS, "Rep:ReplicationServers", replicationMapNode, true);
            // Each child carries attributes: name, siteid, webid, destinationurl and
            // absolutebinding. The Guid constructor and bool.Parse throw if any of them is missing
            // or malformed.
            foreach (XmlNode replicateToServerNode in repMapServer.ChildNodes)
            {
                string sServerName = retrieveSetting("name", replicateToServerNode, true);
                Guid destSiteID = new Guid(retrieveSetting("siteid", replicateToServerNode, true));
                Guid destWebID = new Guid(retrieveSetting("webid", replicateToServerNode, true));
                string destURL = retrieveSetting("destinationurl", replicateToServerNode, true);
                bool bCustomBound = bool.Parse(retrieveSetting("absolutebinding", replicateToServerNode, true));

                ReplicationMapServer RepMapServer = null;
                try
                {
                    // The destination server is looked up by name and then by server ID. Any
                    // failure along the way leaves RepMapServer null and falls through to the add
                    // path below.
                    RepMapServer = repMap.Servers.GetReplicationMapServerByServerID(this.Servers.GetServerByName(sServerName).ServerID);
                }
                catch
                {
                } // do nothing here, if can't find add new farm


                // A destination server that already exists on the map is left as it is. Its site,
                // web, URL and binding are not overwritten from the XML.
                if (RepMapServer == null)
                {
                    try
                    {
                        Server getServer = null;
                        try
                        {
                            // A ReplicatorException from the name lookup means the server is not
                            // known here. The server is then skipped instead of being added.
                            getServer = this.Servers.GetServerByName(sServerName);
                        }
                        catch (ReplicatorException) { }

                        if (getServer != null)
                        {
                            // The new map server takes its target site, web and URL from the XML
                            // and is titled with the server name.
                            RepMapServer = repMap.Servers.Add(getServer, true);

                            RepMapServer.SiteID = destSiteID;
                            RepMapServer.WebID = destWebID;
                            RepMapServer.URL = destURL;
                            RepMapServer.Title = sServerName;
                            // Custom binding is set only when both the XML flag and the family's
                            // replication group allow it.
                            RepMapServer.CustomBound = bCustomBound && repMap.Family.ReplicationGroup.AllowCustomBinding;
                            RepMapServer.Update();
                        }
                    }
                    catch (ReplicatorException rException)
                    {
                        // Failures while adding a server are written to the console and logged,
                        // and the loop continues with the next server.
                        Console.WriteLine(rException.Message);
                        ReplicatorException.LogErrorException(rException);
                    }
                }
            }


            try
            {
                XmlNode selectedEventsNode = RetrieveChildNodeFromNode(xmlNS, "Rep:SelectedEvents", replicationMapNode, true);
                if (selectedEventsNode != null)
                {
                    // The existing selection is cleared first, so the XML list replaces it instead
                    // of merging with it.
                    repMap.SelectedEvents.Clear();

                    foreach (XmlNode eventNode in selectedEventsNode.ChildNodes)
                    {
                        // Each event is matched on both EventID and EventGroupID against the
                        // replicator's event list. Only the first match is added, and pairs with
                        // no match are skipped.
                        int nEventID = int.Parse(retrieveSetting("EventID", eventNode, true));
                        Guid nEventGroupID = new Guid(retrieveSetting("EventGroupID", eventNode, true));

                        foreach (ReplicatorEvent re in repMap.Replicator.ReplicatorEventsList)
                        {
                            if (re.EventID == nEventID && re.EventGroupID == nEventGroupID)
                            {
                                repMap.SelectedEvents.Add(re);
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            // apply rules
            XmlNode rulesListNode = RetrieveChildNodeFromNode(xmlNS, "Rep:Rules", replicationMapNode, false);
            // Rules are imported from the optional Rules node and then updated. The map itself is
            // saved last, after its properties, servers and events have all been set.
            repMap.Rules.ImportSettings(xmlNS, rulesListNode, ImportSettings);
            repMap.Rules.update(true, false, false);

            repMap.UpdateWithoutEvent();
        }

        /// <summary>
        /// Returns true when the EnableLUA value under the machine's System policies key converts
        /// to an integer greater than zero, and false otherwise.
        /// </summary>
        private bool IsUACEnabled()
        {
            RegistryKey key = Registry.LocalMachine;
            key = key.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System");
            Object obj = key.GetValue("EnableLUA");
            int raw_value = System.Convert.ToInt32(obj);
            if (raw_value > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the URL unchanged unless the farm is used as a template. In that case the host
        /// is replaced with this machine's name.
        /// </summary>
        private string GetLocalFarmUrlVariant(bool UseFarmAsTemplate, string url)
        {
            string urlVariant = url;

            if (UseFarmAsTemplate)
            {
                string[] urlComponents = url.Split(':');
                urlVariant = urlComponents[0] + "://" + System.Environment.MachineName;
                if (urlComponents.Length > 2)
                {
                    urlVariant = urlVariant + ":" + urlComponents[2];
                }
                else
                {
                    urlVariant += "/";
                }
            }

            return urlVariant;
        }

        /// <summary>
        /// Builds one Connection element. The element has name, target web application ID and URL
        /// attributes, followed by a Setting child for each connection property and the transports
        /// element.
        /// </summary>
        private XmlElement CreateConnectionElement(XmlDocument XmlDocument, Server repServ)
        {
            XmlElement connection = XmlDocument.CreateElement("Connection", VERSIONNAMESPACE);

            XmlAttribute name = XmlDocument.CreateAttribute("name");
            name.Value = repServ.Name;
            connection.Attributes.Append(name);

            XmlAttribute targetwebapplicationid = XmlDocument.CreateAttribute("targetwebapplicationid");
            targetwebapplicationid.Value = repServ.RemoteVirtualServerID.ToString();
            connection.Attributes.Append(targetwebapplicationid);

            XmlAttribute serverrelativeurl = XmlDocument.CreateAttribute("serverrelativeurl");
            serverrelativeurl.Value = repServ.URL;
            connection.Attributes.Append(serverrelativeurl);

            connection.AppendChild(CreateSettingElement(XmlDocument, "CaptureEvents", repServ.CaptureEvents.ToString()));

            connection.AppendChild(CreateSettingElement(XmlDocument, "EnableOutbound", repServ.EnableOutbound.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "EnableInbound", repServ.EnableInbound.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "Transport", repServ.Transport.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "Priority", repServ.Priority.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ExpectedSpeed", repServ.ExpectedSpeed.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ActualSpeed", repServ.ActualSpeed.ToString()));
            // The Compression setting carries the RDCSizeThreshold value as an extra attribute
            // beside its own value.
            Hashtable hsAdditionalAttributes = new Hashtable();
            hsAdditionalAttributes.Add("RDCSizeThreshold", repServ.RDCSizeThreshold.ToString());
            connection.AppendChild(CreateSettingElement(XmlDocument, "Compression", repServ.Compression.ToString(), hsAdditionalAttributes));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ReplicationMode", repServ.ServerReplicationMode.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "Kerberos", repServ.Kerberos.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ServerProtocol", repServ.Protocol));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ServerAddress", repServ.Address));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ServerPort", repServ.Port.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ReplicatorVersion", repServ.ReplicatorVersion.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "Domain", repServ.Domain));
            connection.AppendChild(CreateSettingElement(XmlDocument, "Username", repServ.UserName));
            // The Password setting is always written with an empty value. PassPhrase is written,
            // also empty, only when the server has a pass phrase.
            connection.AppendChild(CreateSettingElement(XmlDocument, "Password", string.Empty));
            if (!String.IsNullOrEmpty(repServ.PassPhrase))
            {
                connection.AppendChild(CreateSettingElement(XmlDocument, "PassPhrase", string.Empty));
            }
            connection.AppendChild(CreateSettingElement(XmlDocument, "Verbosity", repServ.Verbosity.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "MaxRetryCount", repServ.MaxRetryCount.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "ConflictSettings", repServ.ConflictProcessing.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "EmailSiteAdministrators", repServ.EmailSiteAdmins.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "EmailItemUpdater", repServ.EmailUpdateUser.ToString()));
            connection.AppendChild(CreateSettingElement(XmlDocument, "EmailItemOwner", repServ.EmailOriginalUser.ToString()));
            hsAdditionalAttributes = new Hashtable();
            hsAdditionalAttributes.Add("emailAddresses", repServ.EmailSpecificUsersEmailAddresses);
            // The EmailSpecificUsers flag is written together with the address list as an
            // emailAddresses attribute.
            connection.AppendChild(CreateSettingElement(XmlDocument, "EmailSpecificEmailAddress", repServ.EmailSpecificUsers.ToString(), hsAdditionalAttributes));
            connection.AppendChild(CreateSettingElement(XmlDocument, "TypeName", repServ.TypeName));
            connection.AppendChild(CreateSettingElement(XmlDocument, "AssemblyName", repServ.AssemblyName));
            connection.AppendChild(CreateSettingElement(XmlDocument, "Configuration", repServ.Configuration));

            connection.AppendChild(repServ.Transports.CreateTransportsElement(XmlDocument));

            return connection;
        }

        /// <summary>
        /// Builds one Group element. Name and Id appear both as Setting children and as attributes,
        /// and each member server is listed by name under GroupMembers.
        /// </summary>
        private XmlElement CreateGroupElement(XmlDocument XmlDocument, ReplicationGroup repGroup)
        {
            XmlElement group = XmlDocument.CreateElement("Group", VERSIONNAMESPACE);
            group.AppendChild(CreateSettingElement(XmlDocument, "Mode", repGroup.Mode.ToString()));
            group.AppendChild(CreateSettingElement(XmlDocument, "AutoAddNewConnections", repGroup.AutoAddNewConnections.ToString()));
            group.AppendChild(CreateSettingElement(XmlDocument, "CustomBinding", repGroup.AllowCustomBinding.ToString()));

            XmlElement groupmembers = XmlDocument.CreateElement("GroupMembers", VERSIONNAMESPACE);
            foreach (ReplicationGroupMember repMem in repGroup.Members)
            {
                groupmembers.AppendChild(CreateSettingElement(XmlDocument, "Name", repMem.Server.Name));
            }
            group.AppendChild(groupmembers);
            group.AppendChild(CreateSettingElement(XmlDocument, "Name", repGroup.Name));
            group.AppendChild(CreateSettingElement(XmlDocument, "Id", repGroup.Id.ToString()));

            XmlAttribute name = XmlDocument.CreateAttribute("Name");
            name.Value = repGroup.Name;
            group.Attributes.Append(name);

            XmlAttribute id = XmlDocument.CreateAttribute("Id");
            id.Value = repGroup.Id.ToString();
            group.Attributes.Append(id);

            // TemplateServer is added only when a template server object exists and its ID is not
            // negative. If reading its name throws, the attribute is omitted and the exception is
            // swallowed.
            if (repGroup.TemplateServer != null && repGroup.TemplateServerId > -1)
            {
                try
                {
                    XmlAttribute templateServerName = XmlDocument.CreateAttribute("TemplateServer");
                    templateServerName.Value = repGroup.TemplateServer.Name;
                    group.Attributes.Append(templateServerName);
                }
                catch { }
            }

            return group;
        }

        /// <summary>
        /// Builds the MapFamily element. Its Setting children are followed by a RootReplicationMap
        /// element holding the root map and a CustomizedReplicationMaps element holding the other
        /// exported maps.
        /// </summary>
        private XmlElement CreateMapFamilyElement(XmlDocument XmlDocument, ReplicationMapFamily repMapFamily, Hashtable ExportSettings)
        {
            // map family details
            XmlElement mapfamily = XmlDocument.CreateElement("MapFamily", VERSIONNAMESPACE);

            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Id", repMapFamily.Id.ToString()));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Name", repMapFamily.Name));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "ContainerId", repMapFamily.AnchorRepositoryId.ToString()));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "RootReplicationUrl", (repMapFamily.RootReplicationMap as ReplicationMap).ServerRelativeUrl));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Enabled", repMapFamily.Enabled.ToString()));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "PackageFileFormat", repMapFamily.PackageFileFormat.ToString()));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Classification", repMapFamily.Classification.ToString()));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "MaxEventCount", repMapFamily.MaxEventCount.ToString()));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Group", repMapFamily.ReplicationGroupName));
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Scope", repMapFamily.MapFamilyOwner.LogicalContainerType.ToString()));

            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "IsPaused", repMapFamily.IsPaused.ToString()));

            Hashtable hashtable = new Hashtable();
            // The schedule in seconds is written back as a TimeSpan. For example, 5400 becomes
            // "01:30:00", which the import turns back into 5400 through TotalSeconds.
            TimeSpan ts = new TimeSpan(0, 0, repMapFamily.ReplicationSchedule);
            hashtable.Add("manualInterval", ts);
            hashtable.Add("scheduleType", repMapFamily.ScheduleType.ToString());
            hashtable.Add("manualValue", (repMapFamily.ScheduleType == ReplicationScheduleType.Manual).ToString());
            // The Interval value is True only for an Immediate schedule. Together with
            // manualValue, this is what the import's three-way schedule choice reads.
            mapfamily.AppendChild(CreateSettingElement(XmlDocument, "Interval", (repMapFamily.ScheduleType == ReplicationScheduleType.Immediate).ToString(), hashtable));

            // map family root map
            XmlElement root = XmlDocument.CreateElement("RootReplicationMap", VERSIONNAMESPACE);
            root.AppendChild(CreateReplicationMapElement(XmlDocument, repMapFamily.RootReplicationMap as ReplicationMap, ExportSettings));
            mapfamily.AppendChild(root);

            // customized replication maps
            ReplicatorWriteVerbose.WriteVerbose("Begin processing Replication Maps.");
            // This only reports the custom-bound-only option. The actual filtering happens in
            // determineIfAddMap.
            if (ExportSettings.Contains(EXPORTSETTING_CUSTOMBOUNDONLY) && (bool)ExportSettings[EXPORTSETTING_CUSTOMBOUNDONLY])
            {
                ReplicatorWriteVerbose.WriteVerbose("Only Custom Bound Replication Maps will be exported.");
            }

            XmlElement customizedMaps = XmlDocument.CreateElement("CustomizedReplicationMaps", VERSIONNAMESPACE);
            foreach (ReplicationMap repMap in repMapFamily.AllReplicationMaps)
            {
                // The root map is excluded here because it is already written under
                // RootReplicationMap. Every other map is included only if determineIfAddMap
                // accepts it under the export settings.
                if (repMap.ID != repMapFamily.RootReplicationMap.ID && determineIfAddMap(repMap, ExportSettings))
                {
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Processing Replication Map Family, {0}...........", repMapFamily.Name));
                    customizedMaps.AppendChild(CreateReplicationMapElement(XmlDocument, repMap, ExportSettings));
                    ReplicatorWriteVerbose.WriteVerbose("Complete.");
                }
            }
            ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing Replication Maps.");

            mapfamily.AppendChild(customizedMaps);

            return mapfamily;
        }
    }
}
