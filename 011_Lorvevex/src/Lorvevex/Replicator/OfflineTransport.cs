/*
 * Moves replication packages between servers through a folder on disk that holds the package files
 * and a ReplicationManifest.xml file. Export narrows the server's filtered queue to outbound items
 * that are waiting and ready for transfer, copies each item's file out of the publish server's
 * package data path, and writes one manifest entry per item. It then marks the connection as
 * exported and the item as complete. Import reads the manifest back, copies each listed file into
 * the package data path, creates any missing package and an inbound queue item, and flags the
 * entry as processed. Both methods share the _repPub, _repServer and _rep fields, and the Force
 * flag decides whether a failing item stops the run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Entities;

using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator
{

    /// <summary>
    /// Class to facilitate replication using offline transport.
    /// This allows developers to use Publish Server and Server objects to
    /// import and export packages from within APIs.
    /// </summary>
    public class OfflineTransport
    {
        /// <summary>
        /// May be null when the constructor receives null; Import then fills it from the first
        /// manifest entry and reuses it for every later entry.
        /// </summary>
        PublishServer _repPub = null;
        /// <summary>
        /// Export needs this set by the constructor; Import looks it up by the manifest's remote
        /// server name, or by the caller's name, only while it is still null.
        /// </summary>
        Server _repServer = null;
        /// <summary>
        /// Only Import creates this Replicator; Export's finally block disposes it if an earlier
        /// Import on the same instance left one behind.
        /// </summary>
        Replicator _rep = null;


        /// <summary>
        /// Initializes a new instance of the OfflineTransport class.
        /// </summary>
        /// <param name="repPub">Publish Server to operate</param>
        /// <param name="server">Replicator Server to operate with</param>
        public OfflineTransport(PublishServer repPub, Server server)
        {
            _repPub = repPub;
            _repServer = server;
        }

        /// <summary>
        /// Export replication packages from associated Publish Server for 
        /// the associated Server to the specified export directory on disk.
        /// </summary>
        /// <param name="exportPath">Export directory</param>
        /// <param name="Force">Force export and report errors</param>
        public void Export(string exportPath, bool Force)
        {

            // A trailing backslash is added so plain concatenation builds file paths, e.g.
            // "C:\out" gives "C:\out\ReplicationManifest.xml".
            if (!exportPath.EndsWith("\\"))
            {
                exportPath += "\\";
            }
            //create directory if it doesn't exist
            try
            {
                // A failure to create the folder is ignored here; the existence check below
                // decides whether the export can go on.
                Directory.CreateDirectory(exportPath);
            }
            catch { }

            if (!Directory.Exists(exportPath))
            {
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("INVALID_EXPORT_DIR"));
            }

            string manifestFile = exportPath + "ReplicationManifest.xml";
            // An export folder holding a manifest is refused rather than overwritten, so each
            // folder takes a single export.
            if (File.Exists(manifestFile))
            {
                throw new ReplicatorException(ResourceText.GetString("ERR_MANIFEST_ALREADY_EXISTS"));
            }

            // These three values are the filter criteria that
            // FilteredReplicationQueue.retrieveRowsFromDB passes to its query, so they are set
            // before Refresh loads the rows.
            _repServer.FilteredReplicationQueue.ReplicationQueueItemState = ReplicationQueueItemState.ReadyForTransfer;
            _repServer.FilteredReplicationQueue.ReplicationQueueItemStatus = ReplicationQueueItemStatus.Waiting;
            _repServer.FilteredReplicationQueue.ReplicationDirection = ReplicationDirection.Outbound;
            FilteredReplicationQueue queue = _repServer.FilteredReplicationQueue;
            queue.Refresh();

            ExportQueueItemsCollection exportItems = new ExportQueueItemsCollection(null,
                _repPub.Replicator, _repPub.ReplicatorConfigDatabase, null);
            // The manifest path is the target the new entries are written to.
            exportItems.ExportPath = manifestFile;
            // Numbers manifest entries from 0 and only advances for items that actually got an
            // entry.
            int Id = 0;
            try
            {
                if (queue.Count > 0)
                {
                    foreach (ReplicationQueueItem queueItem in queue)
                    {
                        try
                        {
                            // Items whose package roll-up status is still Waiting get no file copy
                            // or manifest entry, yet they still go through the connection update
                            // and MarkCompleteStatus below.
                            if (queueItem.ReplicationPackage.RollupStatus != PackageStatus.Waiting)
                            {
                                string importFilePath = _repPub.PackageDataPath + queueItem.FileNameFull;
                                string exportFilePath = exportPath + queueItem.FileNameFull;

                                // Overwrites a same-named file already in the export folder.
                                File.Copy(importFilePath, exportFilePath, true);
                                ReplicatorWriteVerbose.WriteVerbose("Exporting - " + queueItem.FileNameFull);

                                string destinationUrl = string.Empty;
                                Guid destinationSiteId = Guid.Empty;
                                Guid destinationWebId = Guid.Empty;
                                if (queueItem.ReplicationPackage.ReplicationMap != null)
                                {
                                    ReplicationMapServer mapServer = queueItem.ReplicationPackage.ReplicationMap.Servers.GetReplicationMapServerByServerID(queueItem.ServerID);
                                    // A map server that is not custom-bound and has an empty
                                    // destination URL is exported with the root URL "/"; in every
                                    // other case its own URL is used unchanged.
                                    if (!mapServer.CustomBound && mapServer.DestinationUrl.Length == 0)
                                    {
                                        destinationUrl = "/";
                                    }
                                    else
                                    {
                                        destinationUrl = mapServer.DestinationUrl;
                                    }
                                    destinationSiteId = mapServer.SiteID;
                                    destinationWebId = mapServer.WebID;
                                }

                                // Local and remote server name are both taken from
                                // queueItem.Server.Name; the manifest also carries the package
                                // sequence key and number, CRC, classification id and the adaptive
                                // flag that Import reads back.
                                ExportQueueItems exportQueueItem = exportItems.Add(Id,
                                    queueItem.Server.Name, //localServerName
                                    _repPub.RemoteID, //localPublishServerGuid
                                    queueItem.Server.RemoteVirtualServerID, // destPublishServerID
                                    queueItem.Server.Name, //remoteServerName
                                    destinationUrl, //destUrl
                                    destinationSiteId,
                                    destinationWebId,
                                    queueItem.FileName,
                                    queueItem.ID,
                                    queueItem.PackageID,
                                    queueItem.PackageSequenceKey,
                                    queueItem.PackageSequenceNumber,
                                    queueItem.Name,
                                    Replicator.ReplicatorVersion,
                                    queueItem.Server.ServerReplicationMode,
                                    queueItem.TotalPackageSize,
                                    queueItem.FileCRC,
                                    queueItem.ReplicationPackage.Classification.Id,
                                    queueItem.ReplicationPackage.Adaptive);
                                if (exportQueueItem != null)
                                {
                                    // The entry is saved only when Add returned one.
                                    exportQueueItem.Update();
                                }
                                Id++;
                            }

                            // The connection is moved to StagedForRemote locally and Exported
                            // remotely, both Waiting, and a send notification is logged with the
                            // EXPORTED text.
                            if (queueItem.PackageConnection != null)
                            {
                                queueItem.PackageConnection.AlertState = PackageState.StagedForRemote;
                                queueItem.PackageConnection.AlertStatus = PackageStatus.Waiting;
                                queueItem.PackageConnection.ConnectionStatusMessage = ResourceText.GetString("EXPORTED");

                                queueItem.PackageConnection.RemoteState = PackageState.Exported;
                                queueItem.PackageConnection.RemoteStatus = PackageStatus.Waiting;
                                queueItem.PackageConnection.ConnectionStatusMessage = string.Empty;
                                queueItem.PackageConnection.Update();

                                queueItem.PackageConnection.LogSendNotification(
                                    PackageStatus.Waiting,
                                    PackageDataState.None,
                                    ResourceText.GetString("EXPORTED"));
                            }

                            // Every item that reaches this point is marked complete, whether or
                            // not a file was exported for it.
                            queueItem.MarkCompleteStatus(true);
                        }
                        catch
                        {
                            // Without Force the first failing item aborts the loop and the
                            // remaining items stay unexported; with Force the error is dropped and
                            // the next item is tried, and any file already copied for the failed
                            // item stays in the folder.
                            if (Force == false)
                            {
                                throw;
                            }
                        }
                    }
                }
                else
                {
                    // An empty filtered queue writes a message to the console and creates no
                    // manifest entries.
                    Console.WriteLine(Environment.NewLine + ResourceText.GetString("NOTHING_TO_EXPORT") + Environment.NewLine);
                }
            }
            finally
            {
                if (_rep != null)
                {
                    _rep.Dispose();
                }
            }
        }

        /// <summary>
        /// Imports the replication package queue items defined in the specified
        /// manifest path into the queue for the specified publish server and replicator
        /// server.
        /// </summary>
        /// <param name="importPath">Directory to import packages from</param>
        /// <param name="serverName">Optional replicator server name</param>
        /// <param name="ForceAdaptivePackages">Commandline Switch - Adaptive Packaging</param>
        /// <param name="Force">Force export and report errors</param>
        public void Import(string importPath, string serverName, bool? ForceAdaptivePackages, bool Force)
        {
            // Same trailing backslash rule as Export, so the manifest and package files are found
            // by concatenation.
            if (!importPath.EndsWith("\\"))
            {
                importPath += "\\";
            }
            string manifestFile = importPath + "ReplicationManifest.xml";
            if (!File.Exists(manifestFile))
            {
                throw new Exception(ResourceText.GetString("INVALID_IMPORT_PATH") + manifestFile);
            }

            // A new Replicator is created for each Import call and kept in _rep.
            _rep = new Replicator();

            // LastDestinationSiteId carries over from one manifest entry to the next and stays
            // Guid.Empty until a destination URL resolves to a site or web.
            Site site = null;
            Guid LastDestinationSiteId = Guid.Empty;
            ExportQueueItemsCollection exportItems = new ExportQueueItemsCollection(manifestFile, _rep,
                _rep.ReplicatorConnection.ReplicatorConfigDatabase,
                null);
            exportItems.ExportPath = manifestFile;
            foreach (ExportQueueItems ei in exportItems)
            {
                // The local queue item file name is the manifest's zip name plus the configured
                // queue item extension.
                string queueItemFileName = ei.ZipFileName + _rep.Settings.GeneralSettings.QueueItemExtension;
                if (_repPub == null)
                {
                    try
                    {
                        // A lookup error is turned into a PUBLISH_SERVER_NOT_FOUND exception; a
                        // null result is caught by the check below instead.
                        _repPub = _rep.PublishServers.GetPublishServerByExternalID(ei.DestinationVirtualServerID);
                    }
                    catch
                    {
                        throw new ReplicatorException(ResourceText.GetString("PUBLISH_SERVER_NOT_FOUND", ei.DestinationVirtualServerID));
                    }
                }

                if (_repPub == null)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_PUB_SERVER_NOT_FOUND") + ei.DestinationVirtualServerID);
                }

                //the name of the server may have changed, or we may be exporting to multiple remote replicator servers, so
                //check for server names by the remote name specified in the replicator server collection before radding the specified
                //name.
                try
                {
                    if (_repServer == null)
                    {
                        _repServer = _repPub.Servers.GetServerByName(ei.RemoteServerName);
                    }
                }
                catch
                {
                    // A failed lookup by the remote name is rethrown only when no fallback server
                    // name was given; otherwise the fallback below is tried.
                    if (serverName == null || serverName.Length == 0)
                    {
                        throw;
                    }
                }
                if (_repServer == null && serverName != null && serverName.Length > 0)
                {
                    _repServer = _repPub.Servers.GetServerByName(serverName);
                }
                if (_repServer == null)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_SERVER_NOT_FOUND ") + ei.RemoteServerName);
                }

                //verify that this is an offline user
                if (_repServer.Transport != Server.TransportMode.Offline &&
                    _repServer.Transport != Server.TransportMode.Gateway)
                {
                    // Import is limited to servers whose transport is Offline or Gateway.
                    throw new ReplicatorException(ResourceText.GetString("ERR_NOT_OFFLINE"));
                }

                bool bAdaptive = false;
                // The manifest's adaptive flag wins; when the manifest has none, the caller must
                // pass ForceAdaptivePackages, otherwise the import stops with an error.
                if (ei.Adaptive == null)
                {
                    if (ForceAdaptivePackages != null)
                    {
                        bAdaptive = ForceAdaptivePackages.Value;
                    }
                    else
                    {
                        throw new ReplicatorException(ResourceText.GetString("PLEASE_INCLUDE_ADAPTIVE_ARGUMENT"));
                    }
                }
                else
                {
                    bAdaptive = ei.Adaptive.Value;
                }

                try
                {
                    string queueItemImportPath = importPath + queueItemFileName;
                    string queueItemLocalPath = _repPub.PackageDataPath + queueItemFileName;

                    // Both the source file in the import folder and the target in the package data
                    // path must lie inside their folder, so a manifest name with "..", a rooted
                    // path or an empty name is rejected before any copy.
                    if (!isInFolder(importPath, queueItemFileName) || !isInFolder(_repPub.PackageDataPath, queueItemFileName))
                    {
                        throw new ReplicatorException(ResourceText.GetString("INVALID_IMPORT_PATH") + queueItemFileName);
                    }

                    // The file is copied even for entries already processed, overwriting the local
                    // copy.
                    File.Copy(queueItemImportPath, queueItemLocalPath, true);

                    ReplicationQueueItem queueItem = null;
                    // Processed entries are skipped, so running Import again on the same manifest
                    // does not add duplicate packages or queue items.
                    if (!ei.Processed)
                    {
                        try
                        {
                            // Resolves the destination URL to a site id: a site entity gives its
                            // own id, a web entity gives its parent site's id; any lookup error is
                            // ignored and the previous value is kept.
                            if (site == null && _repPub is SPPublishServer && ei.DestinationURL != null && ei.DestinationURL.Length > 0)
                            {
                                SPPublishServer spPub = (SPPublishServer)_repPub;
                                IEntity entity = _repPub.Connection.FetchEntityByURL(null, ei.DestinationURL, LogicalContainerType.Unknown, false);
                                if (entity is ISiteEntity)
                                {
                                    LastDestinationSiteId = entity.EntityId;
                                }
                                else if (entity is IWebEntity)
                                {
                                    LastDestinationSiteId = ((ReplicatorWebEntity)entity).ParentSite.EntityId;
                                }
                            }
                        }
                        catch { }

                        Brabefen.Replicator.Interfaces.IReplicationPackage package = null;
                        try
                        {
                            package = _repPub.ReplicationPackages[ei.PackageID];
                        }
                        catch (System.Collections.Generic.KeyNotFoundException)
                        {
                        }
                        // A package that is not yet known locally is created as an inbound,
                        // Received package bound to this server alone.
                        if (package == null)
                        {
                            //just going to try to find matching classification id,
                            //if that fails use the default
                            Classification classification = null;
                            try
                            {
                                // A classification id that cannot be found falls back to the
                                // publish server's default classification.
                                classification = _repPub.Classifications[ei.ClassificationId];
                            }
                            catch
                            {
                                classification = _repPub.Classifications.DefaultClassification;
                            }

                            List<Server> destinationServers = new List<Server>();
                            destinationServers.Add(_repServer);

                            string packageSequenceKey = string.Empty;
                            // Int64.MinValue stands for "no sequence number" and is kept unless
                            // the manifest carries a real number.
                            long packageSequenceNumber = Int64.MinValue;
                            if (string.IsNullOrEmpty(ei.PackageSequenceKey))
                            {
                                // With no key in the manifest, the key joins the remote virtual
                                // server id, the site id and the classification queue number with
                                // no separators, upper-cased; a queue number of 3 makes the key
                                // end in "3".
                                packageSequenceKey = string.Format("{0}{1}{2}", _repServer.RemoteVirtualServerID, LastDestinationSiteId.ToString(), classification.QueueNumber).ToUpper();
                            }
                            else
                            {
                                packageSequenceKey = ei.PackageSequenceKey;
                            }
                            if (ei.PackageSequenceNumber != Int64.MinValue)
                            {
                                packageSequenceNumber = ei.PackageSequenceNumber;
                            }

                            // Adaptive packages are keyed by the manifest's PackageID;
                            // non-adaptive packages reuse the entry's ID as the package id.
                            if (bAdaptive)
                            {
                                package = _repPub.ReplicationPackages.Add(_repPub, ei.PackageID, ReplicationDirection.Inbound, PackageState.Received, destinationServers, true, LastDestinationSiteId, _repServer.RemoteVirtualServerID, packageSequenceKey, packageSequenceNumber, classification, bAdaptive, false, -1, false);
                            }
                            else
                            {
                                package = _repPub.ReplicationPackages.Add(_repPub, ei.ID, ReplicationDirection.Inbound, PackageState.Received, destinationServers, true, LastDestinationSiteId, _repServer.RemoteVirtualServerID, packageSequenceKey, packageSequenceNumber, classification, bAdaptive, false, -1, false);
                            }

                            try
                            {
                                package.Update();
                                // The new package gets one connection for this server, staged for
                                // remote, waiting and with its data ready, pointing at the
                                // manifest's destination URL, site and web.
                                PackageConnection pc = ((ReplicationPackage)package).PackageConnections.Add(
                                    _repServer.ServerID, PackageState.StagedForRemote, PackageStatus.Waiting, PackageDataState.Ready, PackageConnection.PackageConnectionStatus.Available,
                                    string.Empty, true, ei.DestinationURL, ei.DestinationSiteID, ei.DestinationWebID, false);
                                pc.Update();
                            }
                            catch (Exception e)
                            {
                                // Save errors are wrapped through SoapExceptionEngine and then
                                // reach the outer catch, where Force decides whether to continue.
                                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
                            }
                        }
                        try
                        {
                            // The package id passed in follows the same rule as above: PackageID
                            // for adaptive packages, the entry ID otherwise.
                            if (bAdaptive)
                            {
                                queueItem = _repPub.ReplicationQueue.AddInboundQueueItem(
                                    ei.ID,
                                    _repServer,
                                    ei.DestinationSiteID,
                                    ei.DestinationWebID,
                                    ei.PackageID, //packageId
                                    Guid.Empty, //adaptivePackageId
                                    Guid.Empty, //adaptiveContentId
                                    ei.PackageSequenceKey,
                                    ei.PackageSequenceNumber,
                                    ei.PackageName,
                                    false,
                                    ei.TotalPackageSize,
                                    string.Empty);
                            }
                            else
                            {
                                queueItem = _repPub.ReplicationQueue.AddInboundQueueItem(
                                    ei.ID,
                                    _repServer,
                                    ei.DestinationSiteID,
                                    ei.DestinationWebID,
                                    ei.ID, //packageId
                                    Guid.Empty,
                                    Guid.Empty,
                                    ei.PackageSequenceKey,
                                    ei.PackageSequenceNumber,
                                    ei.PackageName,
                                    false,
                                    ei.TotalPackageSize,
                                    string.Empty);
                            }

                        }
                        catch { }

                        // The processed flag and the UTC date are saved only by ei.Update below,
                        // so if ImportQueueItem throws, the entry stays unprocessed in the
                        // manifest.
                        ei.Processed = true;
                        ei.ProcessedDate = DateTime.UtcNow;

                        queueItem.FileName = ei.ZipFileName;
                        // The manifest CRC is handed over so the imported file can be checked
                        // against it.
                        queueItem.ImportQueueItem(ei.FileCRC);

                        ei.Update();
                        ReplicatorWriteVerbose.WriteVerbose("Importing - " + queueItemFileName);
                    }
                    else
                    {
                        ReplicatorWriteVerbose.WriteVerbose("Package already imported - " + queueItemFileName + " - (" + ei.ProcessedDate.ToString() + ")");
                    }
                }
                catch (Exception e)
                {
                    // With Force the error is written to the console and the next manifest entry
                    // is processed; without it the first error ends the import.
                    if (Force)
                    {
                        Console.WriteLine("Error Exporting - " + queueItemFileName + " ERROR=" + e.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Checks that fileName is relative, has no ".." segment and resolves to a path below
        /// folder.
        /// </summary>
        private static bool isInFolder(string folder, string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || Path.IsPathRooted(fileName))
            {
                return false;
            }
            // Splits on both separator kinds so "a/../b" and "a\..\b" are both refused.
            foreach (string part in fileName.Split('\\', '/'))
            {
                if (part == "..")
                {
                    return false;
                }
            }
            // An empty folder means the current directory; a trailing separator is added so the
            // prefix test compares whole folder names.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." + Path.DirectorySeparatorChar : folder);
            string targetFull = Path.GetFullPath((folder ?? string.Empty) + fileName);
            // Example: folder "C:\data\" and file "p.zip" give "C:\data\p.zip", which starts with
            // "C:\data\" and is longer, so the result is true; a target equal to the folder itself
            // is refused by the length test.
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) && targetFull.Length > baseFull.Length;
        }
    }
}
