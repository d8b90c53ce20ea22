using System;
using System.IO;
using Brabefen.Entities;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.PerformanceCounters;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities.Databases;
using Microsoft.RDC;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The members each kind of publish server shapes to its platform: where a site's replication
    /// data is kept, moving events and packages on, the server-relative URL of an entity, and
    /// the data its connections have transferred.
    /// </summary>
    public abstract partial class PublishServer
    {
        /// <summary>
        /// The replicator database that holds a site's replication data; the config database
        /// unless the publish server keeps one per site.
        /// </summary>
        internal virtual ReplicatorDatabase getReplicatorDatabase(Guid SiteID)
        {
            return this.ReplicatorConfigDatabase;
        }

        /// <summary>
        /// Moves a captured event on in the replicator database of its site.
        /// </summary>
        public virtual void MoveEvent(Event sharePointEvent)
        {
            using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this.Replicator, this.getReplicatorDatabase(sharePointEvent.SiteID)))
            {
                dal.MoveEvent(sharePointEvent);
            }
        }

        /// <summary>
        /// Moves on the packages that wait in the publish server's databases; a publish server
        /// that only exports has none.
        /// </summary>
        public virtual void MovePackages()
        {
        }

        /// <summary>
        /// The server-relative URL under which an entity is replicated; the publish server's own
        /// unless the platform knows the entity's.
        /// </summary>
        internal virtual string determineServerRelativeUrlForEntity(IEntity Entity)
        {
            return this.ServerRelativeUrl;
        }

        /// <summary>
        /// The bytes the web application's connections have transferred, in and out, over their
        /// lifetime; the data a licence counts.
        /// </summary>
        public long LifetimeTransferedDataTotal()
        {
            long total = 0;
            foreach (Server server in this.Servers)
            {
                PerformanceCounter counter = server.Stats.PerformanceCounterCurrent;
                total += counter.TotalTransferredSizeProcessedInbound + counter.TotalTransferredSizeProcessedOutbound;
            }
            return total;
        }

        /// <summary>
        /// Measures, in megabytes, the package files of the inbound (import) and outbound (export)
        /// queue items and the files of the cache folder, and stores them with the time of
        /// measuring. Between two measurements at least the service's directory size update
        /// interval passes.
        /// </summary>
        public void UpdateDirectorySizes()
        {
            if (this.LastDirectorySizeRefreshTime.AddMilliseconds(this.Replicator.Settings.ServiceSettings.DirectorySizeUpdateInterval) > DateTime.Now)
                return;

            long importBytes = 0, exportBytes = 0, cacheBytes = 0;
            foreach (ReplicationQueueItem item in this.ReplicationQueue)
            {
                FileInfo packageFile = new FileInfo(this.PackageDataPath + item.FileNameFull);
                if (!packageFile.Exists)
                    continue;
                if (item.ReplicationDirection == ReplicationDirection.Inbound)
                    importBytes += packageFile.Length;
                else if (item.ReplicationDirection == ReplicationDirection.Outbound)
                    exportBytes += packageFile.Length;
            }
            DirectoryInfo cacheFolder = new DirectoryInfo(this.CachePath);
            if (cacheFolder.Exists)
            {
                foreach (FileInfo cacheFile in cacheFolder.GetFiles("*", SearchOption.AllDirectories))
                    cacheBytes += cacheFile.Length;
            }

            this.ImportDirectorySize = importBytes / 1024f / 1024f;
            this.ExportDirectorySize = exportBytes / 1024f / 1024f;
            this.CacheDirectorySize = cacheBytes / 1024f / 1024f;
            this.LastDirectorySizeRefreshTime = DateTime.Now;
            using (PublishServersDAL pubserversDAL = new PublishServersDAL(this.Replicator, this.ReplicatorConfigDatabase))
            {
                pubserversDAL.UpdateDirectorySizes(this.ID, this.ImportDirectorySize, this.ExportDirectorySize, this.CacheDirectorySize, this.LastDirectorySizeRefreshTime);
            }
        }

        /// <summary>
        /// Signatures of a package stream for differential transfer. The manifest names the data
        /// file the stream is kept in: RootPath and ManifestName, or ManifestName alone when the
        /// path is not to be stored. The signatures have one level, whatever recursion depth is
        /// asked for.
        /// </summary>
        internal SignatureManifest generateRDCSignatures(string RootPath, Stream PackageStream, string ManifestName, short RDCRecursionDepth, bool StoreAbsolutePath)
        {
            SignatureManifest manifest = new SignatureManifest();
            manifest.File = StoreAbsolutePath ? Path.Combine(RootPath, ManifestName) : ManifestName;
            manifest.FileLength = PackageStream.Length;
            manifest.Signatures = new RdcServices().GenerateSignatures(PackageStream);
            return manifest;
        }

        /// <summary>
        /// Adds a list's files to the cache data stream; the base has no list content, the
        /// platforms with lists add theirs.
        /// </summary>
        protected virtual void consumeList(FileStream CacheDataStream, string WebUrl, string ListName)
        {
        }
    }
}
