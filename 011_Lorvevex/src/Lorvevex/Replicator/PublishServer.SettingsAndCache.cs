/*
 * Holds the settings and cache side of a publishing server. Most properties read and write columns
 * of its configuration row; the path setters add a trailing backslash and create folders under an
 * impersonated admin identity before storing. The row's cache path feeds a per-server cache data
 * block, a serialized signature manifest, and a dynamic cache of seed files named by cache GUID.
 * That cache is guarded across processes by a named mutex plus a lock count kept in the
 * configuration database. saveState requires a name, then postUpdate seeds defaults for new rows
 * and creates or updates the two hidden system map families; CleanUp and the cache-clearing
 * methods prune old packages, invalid maps and oversize or aged cache files, ignoring most
 * per-item failures.
 */
namespace Lorvevex.Replicator
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading;
    using System.Text;

    using Microsoft.RDC;

    using Brabefen.Diagnostics;
	using Brabefen.Licensing;
	using Brabefen.Replicator;
    using Brabefen.Replicator.ArchiveEventLogging.Configurations;
    using Brabefen.Replicator.Entities;
    using Brabefen.Replicator.Interfaces;

    using Lorvevex.Common;
    using Lorvevex.Replicator.BusinessEntities;
    using Lorvevex.Replicator.Data;
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.Utilities;
    using Lorvevex.Replicator.Utilities.Databases;

    public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
    {
        #region PublicPropertiesAndMethods

        #region PublicProperties

        /// <summary>
        /// Gets the packages directory to be used when generating the packages
        /// during replication. This directory also contains the webcare replicator template file
        /// </summary>
        public string PackageDataPath
        {
            // The stored value normally already ends in a backslash because the setter adds one,
            // but the check here also covers rows written elsewhere; "D:\Rep" is returned as
            // "D:\Rep\".
            get
            {
                if (!this.Row.PackageDataPath.EndsWith("\\"))
                {
                    return this.Row.PackageDataPath + "\\";
                }
                else
                {
                    return this.Row.PackageDataPath;
                }
            }
            set
            {
                // A null value fails here at Trim before any validation; whitespace-only input
                // becomes empty and is rejected on the next line.
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("WEB_APPS_PACKAGE_DATA_PATH_EMPTY"));
                }
                if (!value.EndsWith("\\"))
                {
                    value = value + "\\";
                }
                // The stored path is the parent, while the folder actually created is its
                // PackageData child; a creation failure throws, so the row keeps its old value.
                this.internalCreateDirectory(value + "PackageData\\", "PackageData");

                // CopyTemplateFiles throws when the template folder is missing, and that error is
                // discarded here, so a new package path is saved even if no template file was
                // copied.
                try
                {
                    this.CopyTemplateFiles(value + "PackageData\\");
                }
                catch
                {

                }

                // Assigning only on change avoids touching the row when the normalized path is the
                // same, e.g. "D:\Rep" and "D:\Rep\" both end up as "D:\Rep\".
                if (this.Row.PackageDataPath != value)
                {
                    this.Row.PackageDataPath = value;
                }
            }
        }

        public bool RDCCacheEnabled
        {
            get
            {

                return this.Row.RDCCacheEnabled;
            }
            set
            {
                this.Row.RDCCacheEnabled = value;
            }
        }

        public bool BuildDynamicCache
        {
            get
            {

                return this.Row.RDCDynamicCacheEnabled;
            }
            set
            {
                this.Row.RDCDynamicCacheEnabled = value;
            }
        }

        public float ImportDirectorySize
        {
            get
            {

                return this.Row.ImportDirectorySize;
            }
            set
            {
                this.Row.ImportDirectorySize = value;
            }
        }

        public float ExportDirectorySize
        {
            get
            {
                return this.Row.ExportDirectorySize;
            }
            set
            {
                this.Row.ExportDirectorySize = value;
            }
        }

        public float CacheDirectorySize
        {
            get
            {
                return this.Row.CacheDirectorySize;
            }
            set
            {
                this.Row.CacheDirectorySize = value;
            }
        }

        public string CachePathDynamic
        {
            get
            {
                // Reads the same row column as CachePath, but also makes sure the folder exists on
                // every read, so callers that build file names from it can copy straight into it.
                string sCachePath = string.Empty;
                if (!this.Row.CachePath.EndsWith("\\"))
                {
                    sCachePath = this.Row.CachePath + "\\";
                }
                else
                {
                    sCachePath = this.Row.CachePath;
                }
                // Creation errors are ignored, so the returned path may point at a folder that
                // does not exist; later file operations then fail on their own.
                try
                {
                    Directory.CreateDirectory(sCachePath);
                }
                catch
                {

                }
                return sCachePath;
            }
        }

        internal void ArchiveSeedDataAndSignatures(Guid CacheID, string SeedSignaturePath, string SeedDataPath)
        {
            // When the RDC cache is disabled in settings, nothing is archived and the seed files
            // stay only where the caller left them.
            if(!Replicator.Settings.RDCSettings.DisableRDCCache) {
                try
                {
                    //break the seed data and signatures up to be storred by GUID
                    copySignatureDataFile(CacheID, SeedDataPath);
                    copySignatureFile(CacheID, SeedSignaturePath);
                }
                catch
                {
                }
            }
        }

        private void copySignatureFile(Guid CacheID, string FilePath)
        {
            string fileName = string.Empty;
            // Dynamic cache entries are paired by GUID: the signature file is CacheID plus
            // SERIALIZATION_CACHE_SIG_FILE, and CleanupDynamicCache relies on this suffix to find
            // the partner of a data file.
            fileName = CacheID.ToString() + SERIALIZATION_CACHE_SIG_FILE;
            // Overwrite is on, so archiving the same CacheID twice replaces the earlier signature
            // file.
            File.Copy(FilePath, CachePathDynamic + fileName, true);
        }

        private void copySignatureDataFile(Guid CacheID, string FilePath)
        {
            string fileName = string.Empty;
            // The data half of the pair uses the RDC_DATA_CACHE suffix, the same pattern
            // CleanupDynamicCache searches for with "*" plus that suffix.
            fileName = CacheID.ToString() + RDC_DATA_CACHE;
            File.Copy(FilePath, CachePathDynamic + fileName, true);
        }

        public void CopyTemplateFiles(string destDir)
        {
            // Impersonation starts before the try so the finally block always reverts it,
            // including when GetFiles throws below.
            this.Replicator.Impersonator.ImpersonateAdmin();
            try
            {
            string templateFolderPath = Replicator.SDCTemplatePath;
            DirectoryInfo dirTemplates = new DirectoryInfo(templateFolderPath);
            // GetFiles here throws before the inner try block when the template folder is missing;
            // the caller sees the exception, and the revert still runs in the finally block.
            FileInfo[] fileTemplates = dirTemplates.GetFiles();
            try
            {
                // The destination path is built by replacing the template folder text in each full
                // source path with destDir, which keeps the file name and drops the folder part.
                foreach (string sourcefile in Directory.GetFiles(templateFolderPath))
                {
                    FileInfo sourcfileInfo = new FileInfo(sourcefile);
                    FileInfo destFileInfo = new FileInfo(sourcefile.Replace(templateFolderPath, destDir));
                    try
                    {
                        // Files that already exist in the destination are left alone, so templates
                        // edited in the package folder are never overwritten even though the copy
                        // itself allows overwrite.
                        if (!System.IO.File.Exists(destFileInfo.FullName))
                        {
                            File.Copy(sourcfileInfo.FullName, destFileInfo.FullName, true);
                        }
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {
            }
            }
            finally
            {
                this.Replicator.Impersonator.RevertToPreviousIdentity();
            }
        }
        internal void internalCreateDirectory(string DirPath, string DirName)
        {
            // Folder checks and creation run as the admin identity, and the finally block restores
            // the caller's identity whether or not creation succeeds.
            this.Replicator.Impersonator.ImpersonateAdmin();
            try
            {
            bool DirExists = Directory.Exists(DirPath);
            // An existing folder is accepted as is, with no share-root check and no creation
            // attempt.
            if (!DirExists)
            {
                try
                {
                    // A relative path makes the Uri constructor throw, which the catch below turns
                    // into the same folder-creation error, so only absolute local or UNC paths can
                    // be created.
                    Uri uri = new Uri(DirPath);
                    // A UNC share root such as "\\host\share\" has only the segments "/" and
                    // "share/", and a share cannot be made with CreateDirectory, so it is rejected
                    // up front.
                    if (uri.IsUnc && uri.Segments.Length == 2)
                    {
                        throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR", DirName));
                    }
                    Directory.CreateDirectory(DirPath);
                    // The existence check after CreateDirectory makes a call that returns without
                    // error but leaves no folder fail just like one that throws.
                    if (!Directory.Exists(DirPath))
                    {
                        throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR", DirName));
                    }
                }
                catch
                {
                    // Every failure in this block, including the ReplicatorExceptions thrown
                    // above, is rethrown as one ERR_CREATING_FLDR error naming DirName, so callers
                    // see a single message type.
                    throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_FLDR", DirName));
                }
            }
            }
            finally
            {
                this.Replicator.Impersonator.RevertToPreviousIdentity();
            }
        }
        public string CachePath
        {
            get
            {
                if (!this.Row.CachePath.EndsWith("\\"))
                {
                    return this.Row.CachePath + "\\";
                }
                else
                {
                    return this.Row.CachePath;
                }
            }
            set
            {
                // Same rules as PackageDataPath: a null value fails at Trim, and an empty or
                // whitespace value is rejected.
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("WEB_APPS_DC_CACHE_PATH_EMPTY"));
                }
                if (!value.EndsWith("\\"))
                {
                    value = value + "\\";
                }
                // Unlike PackageDataPath, the cache folder is the given path itself, with no
                // subfolder; if creation fails the old row value is kept.
                this.internalCreateDirectory(value, "Cache");

                if (this.Row.CachePath != value)
                {
                    this.Row.CachePath = value;
                }
            }
        }

        //The two families are hiddenfrom the UI, changes to the MapFamilies should not occur from the UI
        internal IReplicationMapFamily SystemMapFamily
        {
            get
            {
                // The family is built once per instance and then served from the field; later
                // reads never query the configuration database again.
                if (_systemMapFamily == null)
                {

                    SystemReplicationMapFamilyCollection tempMaps = new SystemReplicationMapFamilyCollection(Replicator, this, ReplicatorConfigDatabase, this);
                    // Refresh loads the families stored for this server so an existing system
                    // family is reused instead of duplicated.
                    tempMaps.Refresh();
                    try
                    {
                        _systemMapFamily = (ReplicationMapFamily)tempMaps.GetMapFamilyByLocalId(SYSTEMMAPFAMILYID);
                    }
                    catch (KeyNotFoundException)
                    {
                    }

                    // A missing family is created hidden, named and saved right away, so the next
                    // instance finds it by SYSTEMMAPFAMILYID.
                    if (_systemMapFamily == null)
                    {
                        _systemMapFamily = tempMaps.Add(SYSTEMMAPFAMILYID, SYSTEMMAPFAMILYID, this.ID, Entity, MapFamilyType.System);
                        (_systemMapFamily as ReplicationMapFamily).Hidden = true;
                        _systemMapFamily.Name = SYSTEMMAPFAMILYNAME;
                        _systemMapFamily.Update();
                    }

                    // The root map is built in memory each time the family is first loaded on an
                    // instance: a new SystemMap in its own WebApplication map collection, linked
                    // to the family and set as its root.
                    ReplicationMapCollection tempDefaultMaps = new ReplicationMapCollection(Replicator, this, ReplicatorConfigDatabase, this, ReplicationMap.ReplicationMapType.WebApplication);
                    ReplicationMap newDefaultMap = new SystemMap(this, tempDefaultMaps);
                    newDefaultMap.Family = _systemMapFamily;
                    tempDefaultMaps.addObject(newDefaultMap);
                    (_systemMapFamily as ReplicationMapFamily).RootReplicationMap = newDefaultMap;
                }
                return _systemMapFamily;
            }
        }
        internal IReplicationMapFamily AdaptiveSystemMapFamily
        {
            get
            {
                // Works like SystemMapFamily but for the adaptive family, keyed by
                // ADAPTIVESYSTEMMAPFAMILYID and given ADAPTIVESYSTEMMAPFAMILYNAME when created.
                if (_adaptiveSystemMapFamily == null)
                {

                    SystemReplicationMapFamilyCollection tempMaps = new SystemReplicationMapFamilyCollection(Replicator, this, ReplicatorConfigDatabase, this);
                    tempMaps.Refresh();
                    try
                    {
                        _adaptiveSystemMapFamily = (ReplicationMapFamily)tempMaps.GetMapFamilyByLocalId(ADAPTIVESYSTEMMAPFAMILYID);
                    }
                    catch (KeyNotFoundException)
                    {
                    }

                    if (_adaptiveSystemMapFamily == null)
                    {
                        _adaptiveSystemMapFamily = tempMaps.Add(ADAPTIVESYSTEMMAPFAMILYID, ADAPTIVESYSTEMMAPFAMILYID, this.ID, Entity, MapFamilyType.System);
                        (_adaptiveSystemMapFamily as ReplicationMapFamily).Hidden = true;
                        _adaptiveSystemMapFamily.Name = ADAPTIVESYSTEMMAPFAMILYNAME;
                        _adaptiveSystemMapFamily.Update();
                    }

                    ReplicationMapCollection tempDefaultMaps = new ReplicationMapCollection(Replicator, this, ReplicatorConfigDatabase, this, ReplicationMap.ReplicationMapType.WebApplication);
                    ReplicationMap newDefaultMap = new SystemMap(this, tempDefaultMaps);
                    newDefaultMap.Family = _adaptiveSystemMapFamily;
                    tempDefaultMaps.addObject(newDefaultMap);
                    (_adaptiveSystemMapFamily as ReplicationMapFamily).RootReplicationMap = newDefaultMap;
                }
                return _adaptiveSystemMapFamily;
            }
        }

        //The classification collection holds all the classification types an item can be classified with when loading a package
        //Utility functions to create classification of package are in the classification collection
        public ClassificationCollection Classifications
        {
            get
            {
                // Built on first use and then reused; createDefaults relies on this instance when
                // it seeds the default classifications.
                if (_classifications == null)
                {
                    _classifications = new ClassificationCollection(Replicator, this, ReplicatorConfigDatabase, this);
                }
                return _classifications;
            }
        }

        public int ReplicationInterval
        {
            get
            {

                return this.Row.ScheduleMilliseconds;
            }
        }

        public DateTime LastProcessTime
        {
            get
            {
                return this.Row.LastProcessTime;
            }
        }

        public DateTime LastDirectorySizeRefreshTime
        {
            get
            {

                return this.Row.LastDirectorySizeRefreshTime;
            }
            set
            {
                this.Row.LastDirectorySizeRefreshTime = value;
            }
        }

        internal bool ManualStatusPageRefresh
        {
            get
            {
                return this.Row.ManualStatusPageRefresh;
            }
            set
            {
                this.Row.ManualStatusPageRefresh = value;
            }
        }

        public PackageCompletedRetention PackageRetention
        {
            get
            {
                // The enum is stored as a short in the MaintenanceInterval column, and CleanUp
                // maps each value to an age cutoff.
                return (PackageCompletedRetention)this.Row.MaintenanceInterval;
            }
            set
            {
                this.Row.MaintenanceInterval = (short)value;
            }
        }

        public int ReplicatedEventsHistorySizeDays
        {
            get
            {
                return this.Row.MaxReplicatedEventsDays;
            }
            set
            {
                this.Row.MaxReplicatedEventsDays = value;
            }
        }

        public int ReplicatedEventsHistorySizeLogs
        {
            get
            {
                return this.Row.MaxReplicatedEventsLogs;
            }
            set
            {
                // At least one log entry must be kept; zero or a negative count is rejected and
                // the row is left unchanged.
                if (value < 1)
                {
                    throw new ReplicatorException(ResourceText.GetString("INVALID_NUMBER_OF_REPLICATED_EVENT_LOG_ENTRIES"));
                }
                this.Row.MaxReplicatedEventsLogs = value;
            }
        }

        public ClearEventLogIntervalType ClearReplicatedEventsIntervalType
        {
            get
            {
                return (ClearEventLogIntervalType)this.Row.ClearEventLogIntervalType;
            }
            set
            {
                this.Row.ClearEventLogIntervalType = (short)value;
            }
        }

        public ArchiveEventLoggingType ArchiveEventLogType
        {
            get
            {
                return (ArchiveEventLoggingType)this.Row.ArchiveEventLoggingType;
            }
            set
            {
                this.Row.ArchiveEventLoggingType = (short)value;
            }
        }

        public ArchiveEventLoggingConfiguration ArchiveEventLogConfiguration
        {
            get
            {
                // The configuration object is parsed from the row string once, using the subclass
                // that matches ArchiveEventLogType at that moment; later changes to the type do
                // not rebuild it unless the setter assigns a new object.
                if (this._archiveEventLogConfiguration == null)
                {
                    switch (this.ArchiveEventLogType)
                    {
                        case ArchiveEventLoggingType.FileSystem:
                            {
                                this._archiveEventLogConfiguration = new FileSystemEventLoggingConfiguration(Row.ArchiveEventLogConfiguration);
                                break;
                            }
                        case ArchiveEventLoggingType.SFTP:
                            {
                                this._archiveEventLogConfiguration = new SFTPUploadEventLoggingConfiguration(Row.ArchiveEventLogConfiguration);
                                break;
                            }
                        // None and any other type fall back to the base configuration class, which
                        // still parses the stored string.
                        default:
                            {
                                this._archiveEventLogConfiguration = new ArchiveEventLoggingConfiguration(Row.ArchiveEventLogConfiguration);
                                break;
                            }
                    }
                }

                return this._archiveEventLogConfiguration;
            }
            set
            {
                // The object is kept and also written back as its configuration string, so the row
                // and the cached object stay in step; a null value fails when its string is read.
                this._archiveEventLogConfiguration = value;
                this.Row.ArchiveEventLogConfiguration = this._archiveEventLogConfiguration.ArchiveEventLoggingConfigurationString;
            }
        }

        public PackageFormat DefaultPackageFormat
        {
            get
            {

                return (PackageFormat)this.Row.DefaultPackageFileFormat;
            }
            set
            {

                this.Row.DefaultPackageFileFormat = (short)value;
            }
        }

        public bool ReMapDomain
        {
            get
            {
                return this.Row.ReMapDomain;
            }
            set
            {
                this.Row.ReMapDomain = value;
            }
        }

        public bool ReMapUserLookup
        {
            get
            {
                // The license check applies only on read: without the user-remapping feature this
                // reports false, while the stored flag is kept and returns once the feature is
                // licensed.
                if (!this.Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowUserRemapping))
                {
                    return false;
                }
                return this.Row.ReMapUserLookup;
            }
            set
            {
                this.Row.ReMapUserLookup = value;
            }
        }

        public bool ReMapUserToSiteOwner
        {
            get
            {
                return this.Row.ReMapUserToSiteOwner;
            }
            set
            {
                this.Row.ReMapUserToSiteOwner = value;
            }
        }

        public string ReMapDomainName
        {
            get
            {
                return this.Row.ReMapDomainName;
            }
            set
            {
                value = value.Trim();
                // The empty check uses the current ReMapDomain value, so setting an empty name
                // before turning on ReMapDomain is not rejected.
                if (value == string.Empty && this.ReMapDomain)
                {
                    throw new ReplicatorException(ResourceText.GetString("WEB_APPS_REMAP_DOMAIN_NAME_EMPTY"));
                }
                this.Row.ReMapDomainName = value;
            }
        }

        public Transport.TransportPriority TransportPriority
        {
            get
            {
                return (Transport.TransportPriority)this.Row.TransportPriority;
            }
            set
            {
                this.Row.TransportPriority = (short)value;
            }
        }

        public bool RemoteExportPath
        {
            get
            {
                return this.Row.RemoteExportPath;
            }
            set
            {
                this.Row.RemoteExportPath = value;
            }
        }

        public string RemoteUserName
        {
            get
            {
                return this.Row.RemoteUserName;
            }
            set
            {
                value = value.Trim();
                // As with ReMapDomainName, an empty account is rejected only when RemoteExportPath
                // is already true at the time of the assignment.
                if (value == string.Empty && this.RemoteExportPath)
                {
                    throw new ReplicatorException(ResourceText.GetString("WEB_APPS_ACCOUNT_EMPTY"));
                }
                this.Row.RemoteUserName = value;
            }
        }

        public string PasswordMask
        {
            get
            {
                // Returns the server ID as text, with no link to the stored password value.
                return this.ID.ToString();
            }
        }

        public bool RemotePasswordIsSet
        {
            get
            {
                bool passwordIsSet = false;

                // Reading RemotePassword decrypts the row value, so this check costs one
                // decryption.
                if (!String.IsNullOrEmpty(RemotePassword))
                {
                    passwordIsSet = true;
                }

                return passwordIsSet;
            }
        }

        public string GetRemotePassword()
        {
            return RemotePassword;
        }

        public string RemotePassword
        {
			protected get
			{
				// The row holds only the encrypted form; each read decrypts it, and outside code
				// gets the plain value through GetRemotePassword.
				return Lorvevex.Replicator.Utilities.Security.DecryptMessage(this.Row.RemotePassword);
			}
			set
            {
                // The value is not trimmed, and an empty password is rejected only while
                // RemoteExportPath is true; a null value passes this check and goes straight to
                // EncryptMessage.
                if (value == string.Empty && this.RemoteExportPath)
                {
                    throw new ReplicatorException(ResourceText.GetString("WEB_APPS_PASSWORD_EMPTY"));
                }
                this.Row.RemotePassword = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
            }
        }

        public bool CheckRemotePassword(string Password)
        {
            // Compares the decrypted password with the argument using ordinal string equality; a
            // null argument gives false.
            return this.RemotePassword.Equals(Password);
        }

        public int MaxPackageDownloadCount
        {
            get
            {
                ReplicatorSettings settings = this.Replicator.Settings;
                // The value comes from the shared service settings, not from this server's row, so
                // every server reports the same count.
                return (int)settings.ServiceSettings.MaxTransferCount;
            }
            set
            {
            }
        }
        #endregion

        #region MethodsAndSharedMethodsAndOperators

        protected virtual bool isAdminUser(string User, ReplicatorWebEntity Web)
        {
            return false;
        }

        internal virtual void UpgradeDatabases(bool UpgradeHooks, bool ForceUpgradeHooks)
        {
        }

        internal override void loadDBState()
        {
            // The base load fills Row first; the ID fields are copied only after that, so the ID
            // and remote ID must be read after this call.
            base.loadDBState();
            this._id = this.Row.VirtualServerID;
            this._remoteID = this.Row.RemoteID;
        }

        internal override void saveState(bool UpdateChildren)
        {
            // The name must be present before the base save runs, so an unnamed server is never
            // written.
            if (string.IsNullOrEmpty(this.Row.Name))
            {
                throw new ReplicatorException(ResourceText.GetString("CFGWA_WA_NAME_CANNOT_BE_EMPTY"));
            }
            base.saveState(UpdateChildren);
            this.handleDatabaseSaveState();
        }

        protected virtual void handleDatabaseSaveState()
        {
            // Default rule providers are added only for a real save of an enabled server that is
            // not being deleted.
            if (!this._saveStateOnly && !this.IsDeletePending && this.Enabled)
            {
                this.addDefaultRuleProviders();
            }
        }

        internal override void postUpdate(bool UpdateChildren)
        {
            // Defaults are created once, right after the first save of a new row, and the add is
            // reported to telemetry together with the main settings.
            if (this.IsNewRow)
            {
                this.createDefaults();
                ReplicatorTelemetry.Configuration_WebAppAdded(this.Enabled, this.ReMapDomain, this.ReMapUserLookup, this.PassPhraseIsSet, this.CaptureEvents, this.ProcessQueueItems, this.ArchiveEventLogType != ArchiveEventLoggingType.None);
            }

            if (!this.IsDeletePending)
            {
                try
                {
                    ApplyAdaptiveServer appAdaptive = this.Servers.AdaptiveServer;
                }
                catch { }
                
                // Reading SystemMapFamily and AdaptiveSystemMapFamily creates them on first use,
                // so an enabled server always has both hidden families saved after an update.
                if (this.Enabled)
                {
                    try
                    {
                        this.SystemMapFamily.Update();
                    }
                    catch (KeyNotFoundException)
                    {
                    }
                    try
                    {
                        this.AdaptiveSystemMapFamily.Update();
                    }
                    catch (KeyNotFoundException)
                    {
                    }
                }
                // The update telemetry event is sent only when the object has unsaved changes; a
                // plain re-save sends nothing.
                if(this.IsDirty)
                    ReplicatorTelemetry.Configuration_WebAppUpdated(this.Enabled, this.ReMapDomain, this.ReMapUserLookup, this.PassPhraseIsSet, this.CaptureEvents, this.ProcessQueueItems, this.ArchiveEventLogType != ArchiveEventLoggingType.None);
            }
            else
            {
                try
                {
                    // For a pending delete the families are cleared and the system family is
                    // removed; any failure here is ignored so the base update still runs.
                    this.AllReplicationMapFamilies.Clear();
                    ((ReplicationMapFamily)this.SystemMapFamily).Delete();
                }
                catch
                {
                }
            }


            // The base postUpdate runs last, after the family and telemetry steps above.
            base.postUpdate(UpdateChildren);
        }

        private void createDefaults()
        {
            // The _createDefaults flag gates both the default replication groups and the default
            // classifications; when it is off a new server gets neither.
            if (this._createDefaults)
            {
                this.ReplicationGroups.createDefaultReplicationGroups();
                this.Classifications.createDefaultClassifications();
            }
        }

        public virtual void CleanUp(short CancelTheshold, int CleanupSize)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PublishServer::CleanUp", "Start");
            }

            // Orphaned queue items are cleared only for servers in FirewalledSender mode, and a
            // failure on one server does not stop the others.
            foreach (Server server in this.Servers)
            {
                if (server.ServerReplicationMode == ReplicationMode.FirewalledSender)
                {
                    try
                    {
                        server.clearOrphanedQueueItems();
                    }
                    catch { }
                }
            }

            // With Indefinitely retention no completed packages are removed; the
            // cancelled-package, event and map cleanup below still runs.
            if (this.PackageRetention != PackageCompletedRetention.Indefinitely)
            {
                TimeSpan TimeToCleanup = new TimeSpan();

                DateTime now = System.DateTime.UtcNow;

                // Each retention value becomes an age; a Week setting at 10:00 UTC on the 15th
                // gives a cutoff of 10:00 UTC on the 8th. A value with no case leaves a zero
                // TimeSpan, so the cutoff is the current time.
                switch (this.PackageRetention)
                {
                    case PackageCompletedRetention.Hour:
                        TimeToCleanup = new TimeSpan(1, 0, 0);
                        break;
                    case PackageCompletedRetention.Day:
                        TimeToCleanup = new TimeSpan(1, 0, 0, 0);
                        break;
                    case PackageCompletedRetention.TwoDays:
                        TimeToCleanup = new TimeSpan(2, 0, 0, 0);
                        break;
                    case PackageCompletedRetention.Week:
                        TimeToCleanup = new TimeSpan(7, 0, 0, 0);
                        break;
                    case PackageCompletedRetention.TwoWeeks:
                        TimeToCleanup = new TimeSpan(14, 0, 0, 0);
                        break;
                    case PackageCompletedRetention.Month:
                        TimeToCleanup = new TimeSpan(30, 0, 0, 0);
                        break;
                }
                now = System.DateTime.UtcNow.Subtract(TimeToCleanup);

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PublishServer::CleanUp", "CleanupThrseshold", now.ToString());
                }

                // Both directions use the same cutoff, and each call removes at most CleanupSize
                // packages per run.
                this.clearCompletedPackages(now, ReplicationDirection.Outbound, CleanupSize);
                this.clearCompletedPackages(now, ReplicationDirection.Inbound, CleanupSize);
            }

            // Cancelled and deleted packages are handled separately, using the CancelTheshold
            // passed in.
            this.ClearCancelledAndDeletedPackages(false, CancelTheshold);

            this.ReplicatorConfigDatabase.CleanupSharePointEvents();

            
            // Duplicates are dropped so each map is checked and deleted once; the deletes then run
            // over this separate list rather than over AllReplicationMaps itself.
            List<ReplicationMap> checkedMaps = new List<ReplicationMap>();
            foreach (ReplicationMap map in this.AllReplicationMaps)
            {
                if (!checkedMaps.Contains(map))
                {
                    checkedMaps.Add(map);
                }
            }

            foreach (ReplicationMap map in checkedMaps)
            {
                // A map is removed when it is invalid or its family no longer exists; a failed
                // delete is ignored and tried again on the next CleanUp.
                if (!map.IsValid || !map.FamilyExists)
                {
                    try
                    {
                        map.Delete();
                    }
                    catch
                    {
                    }
                }
            }

            using (PublishServersDAL pubserversDAL = new PublishServersDAL(this.Replicator, this.ReplicatorConfigDatabase))
            {
                // The last process time is written only after all the steps above have finished
                // without an uncaught error.
                pubserversDAL.UpdateLastProcessTime(this.ID, System.DateTime.UtcNow);
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PublishServer::CleanUp", "End");
            }
        }

        protected void clearCompletedPackages(DateTime cleanUpThreshold, ReplicationDirection Direction, int CleanupSize)
        {
            // Builds a package query scoped to this server, with local status 1, the given
            // direction, and at most CleanupSize rows.
            FilteredReplicationPackageCollection PackageQueue = new FilteredReplicationPackageCollection(this.Replicator, this.ReplicatorConfigDatabase, this, this.ID);
            PackageQueue.LocalStatus = 1;
            PackageQueue.Direction = (int)Direction;
            PackageQueue.RowCount = CleanupSize;
            PackageQueue.ClearCompletedPackages(cleanUpThreshold, DateTime.MinValue, false);

        }

        public override void Delete()
        {
            //delete the queue
            this.ReplicationQueue.Clear();

            try
            {
                this.AllReplicationMapFamilies.Clear();
            }
            catch
            {
            }
            try
            {
                //clean up the cache
                File.Delete(this.CacheDataBlockFileName);
                File.Delete(this.CacheSignatureManifestFileName);
                Directory.Delete(this.CachePathDynamic);

            }
            catch
            {
            }
            // The base delete runs even if some of the cleanup above failed.
            base.Delete();
        }

        internal string GetAbsoluteSiteCollectionPath(string RelativeSiteCollectionPath)
        {
            string SiteURL = string.Empty;

            // Any path starting with "http" in any case, including https, is taken as absolute;
            // anything else is appended to the server URL.
            if (!RelativeSiteCollectionPath.ToUpper().StartsWith("HTTP"))
            {
                SiteURL = this.Url.ToString();
                if (SiteURL.ToUpper().StartsWith("HTTPS"))
                {
                    SiteURL = SiteURL.Replace(":443", string.Empty);
                }
                if (RelativeSiteCollectionPath.StartsWith("/"))
                {
                    SiteURL += RelativeSiteCollectionPath.Remove(0, 1);
                }
                else
                {
                    SiteURL += RelativeSiteCollectionPath;
                }
                if (SiteURL.EndsWith("/"))
                {
                    SiteURL = SiteURL.Substring(0, SiteURL.Length - 1);
                }
            }
            else
            {
                SiteURL = RelativeSiteCollectionPath;
                if (SiteURL.EndsWith("/"))
                {
                    SiteURL = SiteURL.Substring(0, SiteURL.Length - 1);
                }
            }
            return SiteURL;
        }

        protected SignatureManifest deserializeSignatures(string FileName)
        {
            Stream SignatureSerializationStream = null;
            IFormatter bf = new BinaryFormatter();
            SignatureManifest signatureManifest = null;

            try
            {
                // Open fails if the file is missing, and deserialization errors pass to the
                // caller; the finally block closes the stream in both cases.
                SignatureSerializationStream = new FileStream(FileName, FileMode.Open);
                // A file that does not hold a SignatureManifest makes the cast throw
                // InvalidCastException.
                signatureManifest = (SignatureManifest)bf.Deserialize(SignatureSerializationStream);
            }
            finally
            {
                if (SignatureSerializationStream != null)
                    SignatureSerializationStream.Close();
            }

            return signatureManifest;
        }

        internal SignatureManifest CacheSignatureManifest
        {
            get
            {
                // The manifest is loaded once and kept; changes to the file on disk after that are
                // not picked up by this instance.
                if (this._cacheSignatureManifest == null)
                {
                    // With no manifest file yet, an empty manifest is created in memory and
                    // pointed at the cache data block; nothing is written to disk here.
                    if (!File.Exists(this.CacheSignatureManifestFileName))
                    {
                        this._cacheSignatureManifest = new SignatureManifest();
                        this._cacheSignatureManifest.Signatures = new SignatureCollection();
                        this._cacheSignatureManifest.File = this.CacheDataBlockFileName;
                    }
                    else
                    {
                        this._cacheSignatureManifest = this.deserializeSignatures(this.CacheSignatureManifestFileName);
                        // A manifest loaded without a file reference is pointed at this server's
                        // cache data block so readers always have a target file.
                        if (this._cacheSignatureManifest.File == null)
                        {
                            this._cacheSignatureManifest.File = this.CacheDataBlockFileName;
                        }
                    }
                }
                return this._cacheSignatureManifest;
            }
        }

        protected string CacheSignatureManifestFileName
        {
            get
            {
                // Cache files are named by server ID, e.g. CachePath "D:\Cache\" plus the ID plus
                // SERIALIZATION_CACHE_SIG_FILE, so each server has its own manifest in a shared
                // cache folder.
                return this.CachePath + this.ID + PublishServer.SERIALIZATION_CACHE_SIG_FILE;
            }
        }

        protected string CacheDataBlockFileName
        {
            get
            {
                return this.CachePath + this.ID + PublishServer.RDC_DATA_CACHE;
            }
        }

        protected string PreparedCacheDataBlockFileName
        {
            get
            {
                return this.CachePath + this.ID + PublishServer.RDC_DATA_CACHE_PREPARED;
            }
        }

        internal FileStream CacheData
        {
            get
            {
                // Returns null when no data block file exists; once opened, the stream is held in
                // the field and the same stream is returned on later reads.
                if (this._cacheData == null && File.Exists(this.CacheDataBlockFileName))
                {
                    this._cacheData = new FileStream(this.CacheDataBlockFileName, System.IO.FileMode.Open);
                }
                return this._cacheData;
            }
        }

        protected void consumeDirectory(FileStream CacheDataStream, string DirPath, bool DeleteFile)
        {
            // An empty path is skipped. Otherwise files in each folder are appended before its
            // subfolders, in the order the file system returns them.
            if (DirPath != string.Empty)
            {
                foreach (string FilePath in Directory.GetFiles(@DirPath))
                {
                    consumeFile(CacheDataStream, FilePath, DeleteFile);
                }
                foreach (string SubDirectory in Directory.GetDirectories(@DirPath))
                {
                    consumeDirectory(CacheDataStream, SubDirectory, DeleteFile);
                }
            }
        }

        protected void consumeFile(FileStream CacheDataStream, string FilePath, bool DeleteFile)
        {
            try
            {
                using (FileStream sourceStream = File.OpenRead(FilePath))
                {
                    // Copies in 50,000-byte chunks; a 120,000-byte file is written as 50,000,
                    // 50,000 and 20,000 bytes, and the next read returns 0 and ends the loop.
                    byte[] buffer = new byte[50000];
                    while (true)
                    {
                        int bytesRead = sourceStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        CacheDataStream.Write(buffer, 0, bytesRead);
                    }
                }
                // The source is deleted only after its full contents were written; if reading or
                // writing fails part way, the bytes already written stay in the cache stream and
                // the source is kept.
                if (DeleteFile)
                {
                    File.Delete(FilePath);
                }
            }
            catch
            {
            }
        }

        internal bool lockCache(Guid QueueItemID)
        {
            // Waits up to five seconds for the cross-process mutex; on timeout it returns false
            // and no lock is recorded.
            if (this.RDCMutex.WaitOne(5000, false))
            {
                try
                {
                using (PublishServersDAL pubserversDAL = new PublishServersDAL(this.Replicator, this.ReplicatorConfigDatabase))
                {
                    // The lock count is kept per server, data block file and queue item in the
                    // configuration database, so CacheLocked sees locks taken by other processes
                    // too.
                    pubserversDAL.UpdateRDCCacheLockCount(this.ID, this.CacheDataBlockFileName, QueueItemID, true);
                }
                }
                finally
                {
                    // The mutex is held only while the count is updated and is released even if
                    // the update throws, in which case the exception goes to the caller instead of
                    // true.
                    this.RDCMutex.ReleaseMutex();
                }
                return true;
            }
            return false;
        }

        internal void unlockCache(Guid PackageID)
        {
            using (PublishServersDAL pubserversDAL = new PublishServersDAL(this.Replicator, this.ReplicatorConfigDatabase))
            {
                // Releases the lock recorded for this package by passing false where lockCache
                // passed true; this update runs without taking RDCMutex.
                pubserversDAL.UpdateRDCCacheLockCount(this.ID, this.CacheDataBlockFileName, PackageID, false);
            }
        }

        //cache is locked when there is at least one valid lock on it
        internal bool CacheLocked
        {
            get
            {
                int LockCount = 0;
                using (PublishServersDAL pubserversDAL = new PublishServersDAL(this.Replicator, this.ReplicatorConfigDatabase))
                {
                     LockCount = pubserversDAL.GetRDCCacheLockCount(this.ID, this.CacheDataBlockFileName); 
                }
                // Any nonzero count in the database counts as locked.
                return LockCount != 0;
            }
        }

        internal Mutex RDCMutex
        {
            get
            {
                if (this._RDCCacheMutex == null)
                {
                    try
                    {
                        // The named mutex is created under the admin identity and is not owned
                        // when created; any creation error is reported as
                        // ERR_CREATING_RDCCACHE_MUTEX, and the identity is restored in the finally
                        // block.
                        this.Replicator.Impersonator.ImpersonateAdmin();
                        // Adding the server ID to the name gives each server its own mutex, shared
                        // by every process that uses the same name.
                        this._RDCCacheMutex = new Mutex(false, @"LorvevexReplicatorRDCCACHEMutex" + this.ID.ToString());
                    }
                    catch
                    {
                        throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_RDCCACHE_MUTEX"));
                    }
                    finally
                    {
                        this.Replicator.Impersonator.RevertToPreviousIdentity();
                    }
                }
                return this._RDCCacheMutex;
            }
        }

        public void CleanupDynamicCache()
        {
            System.Collections.IComparer dateComparer = new DateComparer();

            DirectoryInfo dirDC = new DirectoryInfo(this.CachePathDynamic);
            long MaxCachedData = 0;

            try
            {
                FileInfo[] dataCacheFiles = dirDC.GetFiles(@"*" + RDC_DATA_CACHE);
                // Files are visited in the order DateComparer gives, so that order decides which
                // entries survive once the size limit is reached.
                Array.Sort(dataCacheFiles, dateComparer);

                foreach (FileInfo dataCacheFile in dataCacheFiles)
                {
                    // Sizes are added in whole megabytes per file, so a 900 KB file adds 0. With
                    // files of 3.5, 2 and 4 MB and a limit of 5, the running total goes 3, 5, 9,
                    // and only the third file is deleted.
                    MaxCachedData = MaxCachedData + dataCacheFile.Length / 1024 / 1024;
                    // The total keeps growing after deletions, so once it passes
                    // DynamicCacheMaxSize every later file in the order is deleted too.
                    if (MaxCachedData > Replicator.Settings.RDCSettings.DynamicCacheMaxSize)
                    {
                        // The partner signature file is found by swapping the data file's
                        // extension for SERIALIZATION_CACHE_SIG_FILE, matching how
                        // ArchiveSeedDataAndSignatures names the pair, and it is deleted before
                        // its data file.
                        string sigfile = this.CachePathDynamic + Path.GetFileNameWithoutExtension(dataCacheFile.FullName) + PublishServer.SERIALIZATION_CACHE_SIG_FILE;

                        try
                        {
                            File.Delete(sigfile);
                        }
                        catch
                        {
                        }
                        try
                        {
                            dataCacheFile.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public void ClearRDCDynamicCache()
        {
            // DateTime.MaxValue makes every top-level file in the dynamic cache folder old enough,
            // so all of them are removed.
            this.ClearRDCDynamicCache(DateTime.MaxValue);
        }

        public void ClearRDCDynamicCache(DateTime OlderThanDate)
        {
            DirectoryInfo dirDC = new DirectoryInfo(this.CachePathDynamic);
            // Only files directly in the folder are listed; subfolders are not touched, and a
            // listing failure passes to the caller.
            FileInfo[] filesDC = dirDC.GetFiles();
            foreach (FileInfo file in filesDC)
            {
                // CreationTime is local time, so OlderThanDate is compared as local time; each
                // file that fails to delete is skipped.
                if (file.CreationTime < OlderThanDate)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
        #endregion
    }
}
