/*
 * Builds the XML export of a replication map and drives the processing of replication packages
 * that still need attention in a replicator database. CreateReplicationMapElement writes a map's
 * settings, lists marker, rules, selected events and destination servers into one element, and
 * determineIfAddMap decides from the CUSTOMBOUNDONLY export setting whether a map qualifies for
 * export. processPackagesThatNeedAttention copies packages from a non-config database into the
 * config database, or processes them in place when given the config database itself.
 * ProcessPackages is the public entry point for that in-place pass. processReplicatorDatabase
 * wraps any such per-database delegate with an existence and version check and exception logging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator.ArchiveEventLogging.Configurations;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
    {
        /// <summary>
        /// These name fields are static but not readonly, so any code with internal access can
        /// reassign them at run time.
        /// </summary>
        internal static string PUBLISHSERVER_WSS30_TYPE_NAME = "Lorvevex.Replicator.SPPublishServer";

        internal static string PUBLISHSERVER_WSS30_ASSEMBLY_NAME = "Lorvevex.Replicator";

        internal static string PUBLISHSERVER_WSS40_TYPE_NAME = "Brabefen.Replicator.WSS40.SPPublishServer";

        internal static string PUBLISHSERVER_WSS40_ASSEMBLY_NAME = "Brabefen.Replicator.WSS40";

        /// <summary>
        /// Being static, one semaphore is shared by every PublishServer instance; both the initial
        /// and the maximum count are 2, so at most two holders can be inside at once.
        /// </summary>
        private static readonly Semaphore _rdcSemaphore = new Semaphore(2, 2);

        /// <summary>
        /// Children are appended in a fixed order: settings, Lists (web maps only), rules (when
        /// non-null), SelectedEvents, then ReplicationServers. The element is created in
        /// XmlDocument but not attached to it, so the caller must append the returned element.
        /// ExportSettings is used only by the rules export.
        /// </summary>
        private XmlElement CreateReplicationMapElement(XmlDocument XmlDocument, ReplicationMap repMap, Hashtable ExportSettings)
        {
            XmlElement mapElement = null;
            mapElement = XmlDocument.CreateElement("ReplicationMap", VERSIONNAMESPACE);
            ReplicatorWriteVerbose.WriteVerbose("Map name: " + repMap.Name);
            ReplicatorWriteVerbose.WriteVerbose("Map url: " + repMap.Url);
            ReplicatorWriteVerbose.WriteVerbose($"Map Id: {repMap.ID}");
            ReplicatorWriteVerbose.WriteVerbose($"Map scope: {repMap.Type}");
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "Id", repMap.ID.ToString()));
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "Name", repMap.Name));
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "Scope", repMap.Type.ToString()));
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "Enabled", repMap.Enabled.ToString()));
            // A root map gets no Url setting; other maps record their server-relative URL, not the
            // absolute one.
            if (!repMap.IsRootMap)
                mapElement.AppendChild(CreateSettingElement(XmlDocument, "Url", repMap.ServerRelativeUrl));
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "InheritParentSettings",
                repMap.InheritParentSettings.ToString()));
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "EnableFullReplication",
                repMap.FullReplication.ToString()));
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "ColumnMatching", repMap.ColumnMatching.ToString()));
            // The map ID is written a second time under this name, so both Id and ReplicationMapID
            // carry the same value.
            mapElement.AppendChild(CreateSettingElement(XmlDocument, "ReplicationMapID", repMap.ID.ToString()));
            // Replication Lists
            if (repMap is WebReplicationMap)
            {
                ReplicatorWriteVerbose.WriteVerbose("Begin processing lists.");
                var listsElement = XmlDocument.CreateElement("Lists", VERSIONNAMESPACE);
                var replicateAllListsAttribute = XmlDocument.CreateAttribute("ReplicateAllLists");
                listsElement.Attributes.Append(replicateAllListsAttribute);
                var webReplicationMap = (WebReplicationMap)repMap;
                // Both SharePoint objects of the web map are disposed here, so nothing after this
                // point in the export may use repMap.Site or repMap.Web.
                webReplicationMap.Site.SPSite.Dispose();
                webReplicationMap.Web.SPWeb.Dispose();
                mapElement.AppendChild(listsElement);
                ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing lists.");
            }

            // Replication Rules
            ReplicatorWriteVerbose.WriteVerbose("Begin processing rules.");
            // The rules collection builds its own element and may return null, in which case the
            // map simply has no rules child.
            var rulesElement = repMap.Rules.ExportSettings(XmlDocument, ExportSettings);
            if (rulesElement != null)
            {
                mapElement.AppendChild(rulesElement);
            }

            ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing rules.");
            var selectedEventsElement = XmlDocument.CreateElement("SelectedEvents", VERSIONNAMESPACE);
            // Each selected event becomes a Name setting whose text is the event title and whose
            // EventID and EventGroupID come from eventSettings. An event whose lookup throws or
            // returns null is left out without any log entry.
            foreach (ReplicationMapEvent EventObject in repMap.SelectedEvents)
            {
                Hashtable eventSettings = new Hashtable();
                eventSettings.Add("EventID", EventObject.EventID.ToString());
                eventSettings.Add("EventGroupID", EventObject.EventGroupID.ToString());
                ReplicatorEvent ReplicationEvent = null;
                try
                {
                    ReplicationEvent = repMap.Replicator.ReplicatorEventsList.GetEventByID(EventObject.EventID);
                }
                catch
                {
                }

                if (ReplicationEvent != null)
                    selectedEventsElement.AppendChild(CreateSettingElement(XmlDocument, "Name", ReplicationEvent.EventTitle,
                        eventSettings));
            }

            mapElement.AppendChild(selectedEventsElement);
            // Replication Servers
            var serversElement = XmlDocument.CreateElement("ReplicationServers", VERSIONNAMESPACE);
            // Each destination server becomes one ReplicationServer element with five attributes;
            // absolutebinding carries the server's CustomBound flag.
            foreach (ReplicationMapServer ReplicationServer in repMap.Servers)
            {
                var serverElement = XmlDocument.CreateElement("ReplicationServer", VERSIONNAMESPACE);
                var nameAttribute = XmlDocument.CreateAttribute("name");
                nameAttribute.Value = ReplicationServer.Name;
                serverElement.Attributes.Append(nameAttribute);
                var destinationUrlAttribute = XmlDocument.CreateAttribute("destinationurl");
                destinationUrlAttribute.Value = ReplicationServer.URL;
                serverElement.Attributes.Append(destinationUrlAttribute);
                var siteIdAttribute = XmlDocument.CreateAttribute("siteid");
                siteIdAttribute.Value = ReplicationServer.SiteID.ToString();
                serverElement.Attributes.Append(siteIdAttribute);
                var webIdAttribute = XmlDocument.CreateAttribute("webid");
                webIdAttribute.Value = ReplicationServer.WebID.ToString();
                serverElement.Attributes.Append(webIdAttribute);
                var absoluteBindingAttribute = XmlDocument.CreateAttribute("absolutebinding");
                absoluteBindingAttribute.Value = ReplicationServer.CustomBound.ToString();
                serverElement.Attributes.Append(absoluteBindingAttribute);
                serversElement.AppendChild(serverElement);
            }

            mapElement.AppendChild(serversElement);
            return mapElement;
        }

        /// <summary>
        /// Returns true as soon as one server passes the filter, and false only when every server
        /// is rejected. A server is rejected only when it is not custom bound and CUSTOMBOUNDONLY
        /// is present and true. A map with no servers returns true. Example: servers [A not custom
        /// bound, B custom bound] with CUSTOMBOUNDONLY true: A sets false and continues, B sets
        /// true and breaks, so the result is true. Any exception, such as a non-bool
        /// CUSTOMBOUNDONLY value failing the cast, yields false.
        /// </summary>
        private bool determineIfAddMap(ReplicationMap repMap, Hashtable ExportSettings)
        {
            var result = true;
            try
            {
                foreach (ReplicationMapServer replicationMapServer in repMap.Servers)
                {
                    result = true;
                    if (!replicationMapServer.CustomBound && ExportSettings.Contains("CUSTOMBOUNDONLY") &&
                        (bool)ExportSettings["CUSTOMBOUNDONLY"])
                    {
                        result = false;
                        continue;
                    }

                    break;
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// The base implementations of these virtual hooks do nothing or return neutral values: an
        /// empty string, false or null.
        /// </summary>
        public virtual void AddVirtualDirectories(bool createTimerJob)
        {
        }

        public virtual string GetManagedPath(string siteRelativePath)
        {
            return string.Empty;
        }

        public virtual bool ContainsManagedPath(string managedPath)
        {
            return false;
        }

        public virtual ReplicatorDatabase GetDatabaseForEntity(IEntity Entity)
        {
            return null;
        }
        protected delegate void DatabaseFunction(ReplicatorDatabase ReplicatorDB);
        /// <summary>
        /// The delegate runs only when the database exists and has a compatible version; otherwise
        /// the call does nothing. Every exception is logged under the fixed label
        /// "matchSharePointEventsToMaps", whichever delegate failed.
        /// </summary>
        protected void processReplicatorDatabase(DatabaseFunction RepDBFunction, ReplicatorDatabase ReplicatorDb)
        {
            if (ReplicatorDb.DatabaseExists && ReplicatorDb.IsCompatibleVersion)
                try
                {
                    RepDBFunction(ReplicatorDb);
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "matchSharePointEventsToMaps");
                }
        }
        internal void processPackagesThatNeedAttention(ReplicatorDatabase ReplicatorDB)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("processPackagesThatNeedAttention", "Start Database", ReplicatorDB.Name);
            // A disabled server processes nothing; only the start and end traces are written.
            if (Enabled)
            {
                var retryPackageWithErrors = Replicator.Settings.GeneralSettings.RetryPackageWithErrors;
                var moveMode = false;
                // Reference comparison: any database other than the config database switches the
                // loop into move mode.
                if (ReplicatorDB != Replicator.ReplicatorConnection.ReplicatorConfigDatabase)
                    moveMode = true;
                var replicationPackageCollection = (ReplicationPackageCollection)ReplicatorDB.getUnprocessedReplicationPackages(ID);
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("processPackagesThatNeedAttention", $"Unprocessed Package Count: {replicationPackageCollection.Count}");
                foreach (ReplicationPackage replicationPackage in replicationPackageCollection)
                {
                    var processResult = true;
                    ReplicationMap replicationMap;
                    if (moveMode)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.PushThreadContextId(replicationPackage.PackageID.ToString());
                            GeneralSettings.TraceExecution("PublishServer::processPackagesThatNeedAttention",
                                "Start Move Package");
                        }

                        IReplicationPackage localPackage = null;
                        try
                        {
                            // The indexer throws KeyNotFoundException for an unknown ID. Catching
                            // it leaves localPackage null, which triggers the copy below.
                            localPackage = ReplicationPackages[replicationPackage.PackageID];
                        }
                        catch (KeyNotFoundException)
                        {
                        }

                        if (localPackage == null)
                        {
                            // The package is added to the config database only if no package with
                            // its ID is already there, so repeated passes do not duplicate it.
                            // Update persists the copy.
                            localPackage = Replicator.ReplicatorConnection.ReplicatorConfigDatabase.ReplicationPackages
                                .Add(replicationPackage);
                            localPackage.Update();
                        }

                        // The source copy is marked completed whether it was newly copied or
                        // already present.
                        replicationPackage.MarkPackageAttentionCompleted();
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("PublishServer::processPackagesThatNeedAttention",
                                "End Move Package");
                            GeneralSettings.PopThreadContextId();
                        }
                    }
                    else
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.PushThreadContextId(replicationPackage.PackageID.ToString());
                            GeneralSettings.TraceExecution("PublishServer::processPackagesThatNeedAttention",
                                "Start Package");
                        }

                        // The map lookup decides how the package proceeds. A missing map on a
                        // direction-0 or adaptive package marks the package as errored and
                        // completed, then skips it. For other packages a missing map is ignored
                        // and processing goes ahead.
                        replicationMap = null;
                        try
                        {
                            replicationMap = replicationPackage.ReplicationMap;
                        }
                        catch (KeyNotFoundException ex)
                        {
                            if (replicationPackage.Direction == 0 || replicationPackage.Adaptive)
                            {
                                replicationPackage.MarkPackageError(ex.Message, false);
                                replicationPackage.MarkPackageAttentionCompleted();
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // For any other lookup failure, the error is logged and a history
                            // event is attempted, and a failure of that history write is ignored.
                            processResult = false;
                            Brabefen.Replicator.ReplicatorException.LogErrorException(ex);
                            try
                            {
                                replicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.Error,
                                    Brabefen.Replicator.Interfaces.PackageStatus.Error, ex.Message);
                            }
                            catch
                            {
                            }

                            // With retry enabled, break leaves the whole foreach, so the remaining
                            // packages wait for a later pass. The collection is still updated and
                            // disposed below.
                            if (retryPackageWithErrors) break;
                            replicationPackage.MarkPackageError(ex.Message, false);
                        }

                        // Resetting here makes the completion flag depend only on processPackage,
                        // not on the outcome of the map lookup above.
                        processResult = false;
                        try
                        {
                            // The package state is confirmed before processing; if either call
                            // throws, processResult stays false.
                            replicationPackage.ConfirmPackageState();
                            processResult = replicationPackage.processPackage();
                        }
                        catch (Exception ex)
                        {
                            processResult = false;
                            Brabefen.Replicator.ReplicatorException.LogException(ex,
                                ResourceText.GetString("REP_PACKAGE_CREATION"));
                            try
                            {
                                replicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.Error,
                                    Brabefen.Replicator.Interfaces.PackageStatus.Error, ex.Message);
                            }
                            catch
                            {
                            }

                            if (retryPackageWithErrors) break;
                            replicationPackage.MarkPackageError(ex.Message, false);
                        }

                        // Only a successful package is marked completed; a failed one stays in the
                        // needs-attention set for the next pass.
                        if (processResult) replicationPackage.MarkPackageAttentionCompleted();
                        if (!GeneralSettings.TraceInfo) continue;
                        GeneralSettings.TraceExecution("PublishServer::processPackagesThatNeedAttention",
                            "End Package");
                        GeneralSettings.PopThreadContextId();
                    }
                }

                // Changes to the collection are saved once, after the loop, including after an
                // early break; the collection is then disposed.
                replicationPackageCollection.update(true, false, false);
                replicationPackageCollection.Dispose();
                replicationPackageCollection = null;
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("processPackagesThatNeedAttention", "End Database", ReplicatorDB.Name);
        }

        public void ProcessPackages()
        {
            // Passing the config database itself means moveMode stays false, so the packages are
            // processed in place rather than copied.
            processPackagesThatNeedAttention(Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
        }

        internal void purgeStaleItemLocks()
        {
            // Each SharePoint-side database removes stale item locks for this server's ID only.
            foreach (ReplicatorDatabase replicatorDatabase in ReplicatorSharePointDatabases.Values)
                replicatorDatabase.RemoveStaleItemLocks(ID);
        }

        /// <summary>
        /// Receives an archive configuration and one event log file and returns a bool result.
        /// </summary>
        internal delegate bool ArchiveEventLogDelegate(ArchiveEventLoggingConfiguration ArchiveEventLogConfiguration,
            FileInfo EventLogFileInfo);

        public enum ArchiveEventLoggingType
        {
            None,
            FileSystem,
            SFTP
        }

        public enum ClearEventLogIntervalType
        {
            NumberOfDays,
            NumberOfLogs
        }

        /// <summary>
        /// The members run from Never through Hour up to Month, then Indefinitely.
        /// </summary>
        public enum PackageCompletedRetention
        {
            Never,
            Hour,
            Day,
            TwoDays,
            Week,
            TwoWeeks,
            Month,
            Indefinitely
        }

        private struct ThreadState
        {
            public Guid PublishServerId;

            public int ServerId;

            public long ThreadSessionId;
        }
    }
}
