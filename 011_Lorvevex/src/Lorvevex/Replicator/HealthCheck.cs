using System;
using System.IO;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The health of one web application's replication, as last checked by
    /// <see cref="PerformHealthCheck"/>: whether it is enabled and valid, whether its replicator
    /// database, package folder and cache folder are there, and whether its package drive has the
    /// configured free space.
    /// </summary>
    public class HealthCheck
    {
        private readonly PublishServer _publishServer;

        internal HealthCheck(PublishServer PublishServer)
        {
            this._publishServer = PublishServer;
        }

        public string Name { get; private set; }

        public string Url { get; private set; }

        public bool Enabled { get; private set; }

        public bool IsValid { get; private set; }

        public bool DatabaseExists { get; private set; }

        public bool PackageDataPathExists { get; private set; }

        public bool CachePathExists { get; private set; }

        public bool DiskSpaceAvailable { get; private set; }

        /// <summary>
        /// The message of the error that stopped the check, or empty.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// When the check last ran (UTC).
        /// </summary>
        public DateTime CheckedTime { get; private set; }

        /// <summary>
        /// True when every part of the last check passed.
        /// </summary>
        public bool Healthy
        {
            get
            {
                return string.IsNullOrEmpty(this.ErrorMessage) && this.Enabled && this.IsValid && this.DatabaseExists
                    && this.PackageDataPathExists && this.CachePathExists && this.DiskSpaceAvailable;
            }
        }

        /// <summary>
        /// Checks the web application again. An error reading any part is kept in ErrorMessage,
        /// and the parts not reached stay false.
        /// </summary>
        public void PerformHealthCheck()
        {
            this.CheckedTime = DateTime.UtcNow;
            this.ErrorMessage = string.Empty;
            this.Enabled = false;
            this.IsValid = false;
            this.DatabaseExists = false;
            this.PackageDataPathExists = false;
            this.CachePathExists = false;
            this.DiskSpaceAvailable = false;
            try
            {
                this.Name = this._publishServer.Name;
                this.Url = this._publishServer.Url;
                this.Enabled = this._publishServer.Enabled;
                this.IsValid = this._publishServer.IsValid;
                this.DatabaseExists = this._publishServer.ReplicatorConfigDatabase.DatabaseExists;
                this.PackageDataPathExists = Directory.Exists(this._publishServer.PackageDataPath);
                this.CachePathExists = Directory.Exists(this._publishServer.CachePath);
                this.DiskSpaceAvailable = ReplicationEngine.checkDiskSpaceForAPublishserver(this._publishServer.Replicator, this._publishServer, false);
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
            }
        }
    }
}
