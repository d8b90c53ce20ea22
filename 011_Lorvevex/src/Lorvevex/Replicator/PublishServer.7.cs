using System;
using System.IO;
using Brabefen.Entities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities.Databases;
using Microsoft.RDC;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The members each kind of publishing server answers in its own way: where its replicator
    /// data lives, how events and packages move, and how entities map to its URLs.
    /// </summary>
    public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
    {
        /// <summary>
        /// The replicator database that holds the data of a site collection. A server without one
        /// database per site collection keeps everything in its configuration database.
        /// </summary>
        internal virtual ReplicatorDatabase getReplicatorDatabase(Guid SiteID)
        {
            return this.ReplicatorConfigDatabase;
        }

        /// <summary>
        /// Moves a captured event on in the replicator database of its site collection.
        /// </summary>
        public virtual void MoveEvent(Event sharePointEvent)
        {
            ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, getReplicatorDatabase(sharePointEvent.SiteID));
            using (reDAL)
            {
                reDAL.MoveEvent(sharePointEvent);
            }
        }

        /// <summary>
        /// Moves on the packages of this server that wait for attention.
        /// </summary>
        public abstract void MovePackages();

        /// <summary>
        /// The server relative URL at which an entity is reached; the server's own URL for entities
        /// it cannot place.
        /// </summary>
        internal virtual string determineServerRelativeUrlForEntity(IEntity Entity)
        {
            return this.ServerRelativeUrl;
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
        /// Adds the stored data of a list to the cache data stream. A server without lists of its
        /// own adds nothing; a SharePoint server adds the list's files.
        /// </summary>
        protected virtual void consumeList(FileStream CacheDataStream, string WebUrl, string ListName)
        {
        }
    }
}
