/*
 * Stores named binary items in files under a data path and records where each one sits. AddItem
 * writes a payload either at the end of a shared consolidated file or into its own numbered file.
 * It keeps a fileDesc holding start, length, compression and order in _items, keyed by event id
 * plus the sanitized item id. GetItem looks the descriptor up, opens the backing file through
 * loadFileStream, seeks to the start and copies the bytes out, passing zipped payloads through
 * RecompressFile. saveToXml and loadXML carry the descriptor table across, and FileStreams caches
 * open handles by stored stream name. setFileLocation must run before any file is opened so the
 * prefix, path and modes are in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;

using System.Linq;
using System.Text;
using System.Xml;

using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Represents a container/multiplexor for data storage.  The structure can be hosted
	/// by multiple underlying files to facilitate blocking methods for packaging with SSIS.
	/// </summary>
	[Serializable()]
	public class BitBucket : IDisposable, IEntity
	{

        /// <summary>
        /// These are the default extensions returned by StorageFileExtension and
        /// TempStorageFileExtension whenever their fields are null or empty.
        /// </summary>
        private const string SERIALIZATION_TARGET_FILE_EXT = ".repTarget";
        private const string SERIALIZATION_SOURCE_FILE_EXT = ".repSource";

        /// <summary>
        /// False appends every item to one consolidated file, and true gives each added item its
        /// own file. setFileLocation can only switch this on, while loadXML sets it from the
        /// ConsolidatedStorage attribute.
        /// </summary>
        private bool _individualStreams = false;
        private const string OBFUSCATION_VALUE = "TEMP";
        /// <summary>
        /// This field is not serialized, so a deserialized bucket starts with the suffix option
        /// off.
        /// </summary>
        [NonSerialized()]private bool _obfuscateStreamFileNames = false;
        /// <summary>
        /// Caches open handles keyed by stored stream name, where a null value marks a file that is
        /// known from the items but not opened yet. It is not serialized, and the FileStreams
        /// getter rebuilds it from _items.
        /// </summary>
        [NonSerialized()]private Dictionary<string, FileStream> _fileStreams = null;
        [NonSerialized()]private ReplicationPackageStream _packageDataStream = null;
        /// <summary>
        /// Caches the stream names with the bucket prefix applied. loadFileStream and loadXML reset
        /// it to null so the PrefixedStorageFiles getter rebuilds it after names change.
        /// </summary>
        private List<string> _prefixedStorageFiles = null;
        [NonSerialized()]
        private string _filePath = string.Empty;
        [NonSerialized()]
        private string _streamFilePrefix = string.Empty;
        [NonSerialized()]
        private FileAccess _fileAccessMode = FileAccess.Read;
        [NonSerialized()]
        private FileShare _fileShare = System.IO.FileShare.ReadWrite;
        [NonSerialized()]
        private FileMode _fileMode = System.IO.FileMode.OpenOrCreate;
        /// <summary>
        /// Maps each item key to its boxed fileDesc. A key is the event id text followed by the
        /// sanitized item id, or a whole key as read from XML.
        /// </summary>
        private Hashtable _items = new Hashtable();
        /// <summary>
        /// Sets the buffer size for the copy loops in AddItem and both GetItem overloads, 1,048,576
        /// bytes by default.
        /// </summary>
        private int fileChunkSize = 1024 * 1024; //  1MB
        [NonSerialized()]
        private string _storageFileExtension = SERIALIZATION_SOURCE_FILE_EXT;
        private string _tempStorageFileExtension = SERIALIZATION_TARGET_FILE_EXT;
        /// <summary>
        /// Holds a running byte total. AddItem adds each stored length, and TotalStorageSize fills
        /// it from file sizes only while it is still zero.
        /// </summary>
        private long _totalStorageSize = 0;
        [NonSerialized()]
        private IEntity[] _childContainers = null;
        /// <summary>
        /// Once PrepareStorage finds usable backing files this is set, and PrepareStorage then
        /// returns true without checking again.
        /// </summary>
        private bool _storagePrepared = false;
        [NonSerialized()]
        private bool _disposed = false;


        /// <summary>
        /// Records one item's location: startPos and length are byte offsets inside the file named
        /// by FileStreamName, which is either the consolidated name or a number plus the item's
        /// extension. Order is the item count at insertion and fixes the sequence used by saveToXml
        /// and loadFileStreams. Offsets are ints, so positions are cast from the stream's long
        /// Position.
        /// </summary>
        [Serializable()]
        internal struct fileDesc
        {
            public int startPos;
            public int length;
            public bool zipCompressed;
            public short zipOriginalCompressionLevel;
            public int Order;
            public string FileStreamName;
        }

        /// <summary>
        /// The argument replaces the default 1MB copy buffer size used by AddItem and GetItem.
        /// </summary>
        internal BitBucket(int ChunkSizeMultiptle)
        {
            fileChunkSize = ChunkSizeMultiptle;
        }

        /// <summary>
        /// A prefix to use when generating data stream names.  Different Bitbuckets
        /// involved in a package must have different prefixes.
        /// </summary>
        public string FilePrefix
        {
            get { return _streamFilePrefix; }
        }

        /// <summary>
        /// Determines if the bitbuckets data storage should be held in a single file
        /// or in one file per data item.
        /// This can be set at any time, but should be configured before the first
        /// call to AddItem occurs.
        /// </summary>
        internal bool IndividualStreams
        {
            get { return _individualStreams; }
            set { _individualStreams = value; }
        }

        /// <summary>
        /// The extension to use for the consolidated storage file.
        /// </summary>
        internal string StorageFileExtension
        {
            get
            {
                // A null or empty value falls back to the source extension, so this getter never
                // returns an empty extension.
                if (string.IsNullOrEmpty(_storageFileExtension))
                    _storageFileExtension = SERIALIZATION_SOURCE_FILE_EXT;
                return _storageFileExtension;
            }
            set
            {
                _storageFileExtension = value;
            }
        }

        /// <summary>
        /// The extension to use when storing a target file replacement.
        /// </summary>
        internal string TempStorageFileExtension
        {
            get
            {
                if (string.IsNullOrEmpty(_tempStorageFileExtension))
                    _tempStorageFileExtension = SERIALIZATION_TARGET_FILE_EXT;
                return _tempStorageFileExtension;
            }
            set
            {
                _tempStorageFileExtension = value;
            }
        }

        /// <summary>
        /// Determines if the underlying file streams should be persisted with
        /// a non-obvious file name.  This allows temporary storage to exist
        /// alongside permanenet package storage without forcing renames.
        /// </summary>
        internal bool ObfuscateStreamFileName
        {
            get { return _obfuscateStreamFileNames; }
            set { _obfuscateStreamFileNames = value; }
        }

        /// <summary>
        /// Renames the datastream file names to remove any prefixed text created
        /// from the ObfuscateStreamFileNames option.
        /// </summary>
        internal void UnobfuscateNames()
        {
            // The flag is cleared first so that later opens in getFileStream and loadFileStream
            // use the plain names.
            _obfuscateStreamFileNames = false;
            foreach (KeyValuePair<string, FileStream> pair in _fileStreams)
            {
                // Only open handles whose path ends in the suffix are renamed, and entries with
                // null handles are skipped.
                if (pair.Value != null && pair.Value.Name.EndsWith(OBFUSCATION_VALUE))
                {
                    // The handle must be closed before File.Move can rename the file. Any existing
                    // file under the plain name is deleted first because File.Move does not
                    // overwrite.
                    pair.Value.Close();
                    string name = pair.Value.Name.Substring(0, pair.Value.Name.Length - OBFUSCATION_VALUE.Length);
                    if (File.Exists(name))
                        File.Delete(name);
                    File.Move(pair.Value.Name, name);
                }
            }
            // Closes every remaining handle and resets each entry to null, so later access reopens
            // the files under their plain names.
            UnlockBitBucket();
        }

        /// <summary>
        		/// Sets the bitbucket to use the specified file as a storage source.
        /// !!! This must not be called when the bitbucket has active substreams for file loading.
        /// </summary>
        internal void setFileLocation(string FilePrefix, string DataPath, FileAccess FileAccessMode, bool CreateIfMissing, bool IndividualStreams)
        {
            _fileAccessMode = FileAccessMode;
            _streamFilePrefix = FilePrefix;
            // Because of the OR, this call can switch individual streams on but never back off.
            _individualStreams = IndividualStreams | _individualStreams;

            // CreateIfMissing selects OpenOrCreate. Otherwise FileMode.Open makes later opens
            // throw when the file is absent.
            if (CreateIfMissing)
                _fileMode = FileMode.OpenOrCreate;
            else
                _fileMode = FileMode.Open;
            // The path is only stored here, and no file is opened until loadFileStream or
            // getFileStream runs.
            _filePath = DataPath;
        }


        internal Hashtable getItems()
        {
            // The table is recreated lazily, so callers such as merge always receive a non-null
            // Hashtable.
            if (_items == null)
                _items = new Hashtable();
            return _items;
        }

        internal bool IsLoadingNeeded
        {
            // This stays true until a stream name is known. The FileStreams getter fills names
            // from _items on first use, so it turns false once any item names a file.
            get { return FileStreams.Keys.Count == 0; }
        }

        /// <summary>
        /// This method will return a list of file streams based upon the content of the items list.
        /// </summary>
        internal Dictionary<string, FileStream> FileStreams
        {
            get
            {
                // Built lazily because the field is not serialized, so after deserialization the
                // names come from the saved descriptors.
                if (_fileStreams == null)
                {
                    _fileStreams = new Dictionary<string, FileStream>();
                    if (_items != null)
                    {
                        foreach (DictionaryEntry de in _items)
                        {
                            string name = ((fileDesc)de.Value).FileStreamName;
                            if (!string.IsNullOrEmpty(name) && !_fileStreams.ContainsKey(name))
                            {
                                // Keys are reduced to the file-name part, with null values meaning
                                // not opened yet, and duplicate names among the items collapse to
                                // one entry.
                                string key = Path.GetFileName(name);
                                _fileStreams[key] = null;
                            }
                        }
                    }
                }
                return _fileStreams;
            }
        }

        /// <summary>
        /// Causes the BitBucket to open file handles for each file stream in FileStreams if they don't already have one.
        /// </summary>
        internal void loadFileStreams()
        {
            // Items are visited in Order, so files open in the sequence their items were added.
            var items = from DictionaryEntry s in _items
                        orderby ((fileDesc)s.Value).Order
                        select s;
            foreach (DictionaryEntry de in items)
            {
                string fileName = ((fileDesc)de.Value).FileStreamName;
                string prefixedFileName = null;

                // Separate files, or any file whose extension is not the consolidated one, get the
                // bucket prefix unless it is already there. All consolidated items map to prefix
                // plus storage extension. For example, prefix 'A_' and name '3.xml' give
                // 'A_3.xml'.
                if (_individualStreams || Path.GetExtension(fileName) != StorageFileExtension)
                {
                    if (!fileName.StartsWith(_streamFilePrefix))
                        prefixedFileName = string.Format("{0}{1}", _streamFilePrefix, fileName);
                    else
                        prefixedFileName = fileName;
                }
                else
                    prefixedFileName = string.Format("{0}{1}", _streamFilePrefix, StorageFileExtension);

                string key = fileName;

                // Only missing or unopened entries are opened, so repeated calls reuse the
                // existing handles.
                if (!FileStreams.ContainsKey(key) || FileStreams[key] == null)
                {
                    long expectedLength = -1;
                    // For separate files the recorded length is passed so that getFileStream sizes
                    // the file to match, and -1 skips the resize.
                    if (_individualStreams)
                        expectedLength = ((fileDesc)de.Value).length;
                    FileStreams[key] = getFileStream(prefixedFileName, expectedLength);
                }
            }
        }

        /// <summary>
        /// Returns a replication package stream object that spans me streams in this bitbucket.
        /// </summary>
        internal ReplicationPackageStream DataStream
        {
            get
            {
                // The stream is created and loaded once on first access, and Clear closes it and
                // drops it.
                if (_packageDataStream == null)
                {
                    _packageDataStream = new ReplicationPackageStream(this);
                    _packageDataStream.loadFileStreams();
                }
                return _packageDataStream;
            }
        }

        /// <summary>
        /// This property contains a list of the files contained as the DataFileStreams but prefixed with the
        /// Bitbuckets prefix.  This is used for IO and other methods where knowing the file's original prefix
        /// at the time of creation is needed.
        /// </summary>
        internal List<string> PrefixedStorageFiles
        {
            get
            {
                // Built lazily from the FileStreams keys. With prefix 'A_', key '2.bin' becomes
                // 'A_2.bin', while a key already starting with 'A_' is kept unchanged.
                if (_prefixedStorageFiles == null)
                {
                    _prefixedStorageFiles = new List<string>();
                    foreach (string file in FileStreams.Keys)
                    {
                        if (!string.IsNullOrEmpty(file))
                        {
                            string prefixedFileName = file;
                            if (!prefixedFileName.StartsWith(_streamFilePrefix))
                                prefixedFileName = string.Format("{0}{1}", _streamFilePrefix, prefixedFileName);
                            _prefixedStorageFiles.Add(prefixedFileName);
                        }
                    }
                }
                return _prefixedStorageFiles;
            }
            set { _prefixedStorageFiles = value; }
        }

        /// <summary>
        /// Returns the total size of the bitbucket.
        /// </summary>
        public long TotalStorageSize
        {
            get
            {
                // File sizes are summed only while the cached total is zero, so once AddItem or an
                // earlier call has set it, the cached figure is returned. Missing files add
                // nothing, so a bucket with no files on disk reports zero and is rescanned on
                // every call.
                if (_totalStorageSize == 0)
                {
                    foreach (string file in FileStreams.Keys)
                    {
                        string prefixedFile = file.StartsWith(_streamFilePrefix) ? file : string.Format("{0}{1}", _streamFilePrefix, file);
                        FileInfo info = new System.IO.FileInfo(Path.Combine(_filePath, prefixedFile));
                        if (info.Exists)
                            _totalStorageSize += info.Length;
                    }
                }
                return _totalStorageSize;
            }
        }

        /// <summary>
        /// This function merges the entries from another BitBucket into
        /// this one.  This is used primarily in package merging operations.
        /// </summary>
        internal void merge(BitBucket BitBucket)
        {
            // A null source is ignored. Because Contains gets Guid.Empty, each source key is tried
            // first as that Guid's text plus the key, then as the bare key. Keys already present
            // are skipped, and the rest are added with their descriptors unchanged, start
            // positions and stream names included.
            if (BitBucket != null)
            {
                Hashtable srcItems = BitBucket.getItems();
                if (srcItems != null)
                {
                    foreach (DictionaryEntry entry in srcItems)
                    {
                        if (!Contains(Guid.Empty, (string)entry.Key))
                            _items.Add(entry.Key, entry.Value);
                    }
                }
            }
        }


        /// <summary>
        /// Attains the fileHandle specified.
        /// </summary>
        private FileStream getFileStream(string FileName, long ExpecedLength)
        {
            // The path comes from combineStoragePath, which throws if the name resolves outside
            // the data folder. If the plain file is missing and the suffix option is on, the
            // suffixed name is used instead.
            string Name = string.Empty;
            Name = combineStoragePath(FileName);
            if (!File.Exists(Name) && _obfuscateStreamFileNames)
            {
                FileName = FileName + OBFUSCATION_VALUE;
                Name = combineStoragePath(FileName);
            }

            FileStream f = new FileStream(Name, _fileMode, _fileAccessMode, _fileShare);
            // A positive expected length resizes the file to match, padding or trimming it, while
            // -1 or 0 leave the file as it is.
            if (ExpecedLength > 0 && f.Length != ExpecedLength)
                f.SetLength(ExpecedLength);
            return f;
        }

        /// <summary>
        /// Combines a storage file name with the data path and ensures the result stays within that folder.
        /// </summary>
        private string combineStoragePath(string FileName)
        {
            // An empty data path resolves against the current directory. The resolved file must
            // start with the base path, compared case-insensitively, so a name such as '..\x' that
            // climbs out of the folder throws.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(_filePath) ? "." : _filePath);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, FileName));
            // The trailing separator stops a sibling folder such as 'data2' from passing as being
            // inside 'data'.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_BITBUCKET_ITEM"));
            // The returned path is built from the raw _filePath, not from the resolved full path.
            return Path.Combine(_filePath, FileName);
        }

        /// <summary>
        /// Opens the backing file for a stream unless FileStreams already holds an open handle for
        /// it, and always returns the cached handle. FileName is the cache key and PrefixedFileName
        /// is the name on disk.
        /// </summary>
        internal Stream loadFileStream(string FileName, string PrefixedFileName, long ExpectedLength)
        {
            string Name = string.Empty;
            FileStream fileHndl = null;

            Name = combineStoragePath(PrefixedFileName);
            // With the option on, the suffix is always appended here, whereas getFileStream adds
            // it only when the plain file is missing.
            if (_obfuscateStreamFileNames)
                Name += OBFUSCATION_VALUE;


            if (!FileStreams.ContainsKey(FileName) || FileStreams[FileName] == null)
            {
                fileHndl = new FileStream(Name, _fileMode, _fileAccessMode, _fileShare);

                // A positive expected length with an empty file means the item's file was absent
                // or was just created empty by OpenOrCreate. In that case the handle is closed and
                // the lookup fails.
                if (ExpectedLength > 0 && fileHndl.Length == 0)
                {
                    fileHndl.Close();
                    throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_BITBUCKET_ITEM"));
                }
                FileStreams[FileName] = fileHndl;
                _prefixedStorageFiles = null;  //  force rebuild
            }
            
            return FileStreams[FileName];
        }


        /// <summary>
        /// Adds a byte array payload file to the BitBucket.  This file can later
        /// be retrieved with the key value supplied here using the SavedItems collection.
        /// </summary>
        public void AddItem(Guid EventId, string ItemID, string ItemFileName, bool ForceNewStream, byte[] Bytes, bool ZipCompressed, short CompressionLevel)
        {
            // The array is wrapped in a memory stream so that the stream overload does the
            // storing, and the memory stream is disposed after the call.
            using (MemoryStream stream = new MemoryStream(Bytes))
            {
                AddItem(EventId, ItemID, ItemFileName, ForceNewStream, stream, ZipCompressed, CompressionLevel);
            }
        }

        public void AddItem(Guid EventId, string ItemID, string ItemFileName, Stream DataStream, bool ZipCompressed, short CompressionLevel)
        {
            // Passes false for ForceNewStream, so the item goes to the consolidated file unless
            // individual streams are enabled.
            AddItem( EventId,  ItemID,  ItemFileName,  false,  DataStream,  ZipCompressed,  CompressionLevel );
        }

        /// <summary>
        /// Adds a stream payload file to the BitBucket.
        /// This file can later be retrieved with the key value supplied here using the SavedItems collection.
        /// </summary>
        public void AddItem(Guid EventId, string ItemID, string ItemFileName, bool ForceNewStream, Stream DataStream, bool ZipCompressed, short CompressionLevel)
        {
            // Strips characters that are invalid in file names or paths, the same way GetItem,
            // Contains and UpdateKey do, so all of them produce the same key.
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidChar in invalidChars)
                ItemID = ItemID.Replace(invalidChar.ToString(), string.Empty);

            ItemID = string.Format("{0}{1}", EventId, ItemID);

            string StreamFileName;
            string streamExtension;
            // For a separate file the name is numbered by item count plus one. With two items
            // stored and ItemFileName 'a.txt', the file is prefix plus '3.txt' and the cache key
            // is '3.txt'. Otherwise every item shares prefix plus storage extension, and that full
            // name is the key.
            if (_individualStreams || ForceNewStream)
            {
                string disambiguator = (_items.Count + 1).ToString();
                StreamFileName = string.Format("{0}{1}{2}", _streamFilePrefix, disambiguator, Path.GetExtension(ItemFileName));
                streamExtension = string.Format("{0}{1}", disambiguator, Path.GetExtension(ItemFileName));
            }
            else
            {
                StreamFileName = string.Format("{0}{1}", _streamFilePrefix, StorageFileExtension);
                streamExtension = StreamFileName;
            }

            // Passes -1 to skip the empty-file check, since a new file is expected to be empty.
            Stream storageStream = loadFileStream(streamExtension, StreamFileName, -1);


            fileDesc file = new fileDesc();
            // The position is read before writing; in the consolidated file each item is appended
            // at the end of the shared stream.
            if (!(_individualStreams || ForceNewStream))
                storageStream.Seek(0, SeekOrigin.End);
            // The start is kept so that a failed recompression can rewind the storage stream and
            // overwrite its partial output.
            int originalStart = (int)storageStream.Position;
            file.startPos = (int)storageStream.Position;
            file.zipCompressed = ZipCompressed;
            file.zipOriginalCompressionLevel = CompressionLevel;
            file.FileStreamName = streamExtension;
            // Order is the count before insertion, so the first item gets 0.
            file.Order = _items.Count;
            if (ZipCompressed)
            {
                //unzip first
                try
                {
                    // RecompressFile is called with level 0 and its return value becomes the
                    // stored length. The caller's level is kept in the descriptor, and GetItem
                    // passes it back to RecompressFile.
                    file.length = ZipHelper.RecompressFile(DataStream, storageStream, 0);
                }
                catch
                {
                    // On any failure the item falls back to raw bytes: the storage position and
                    // the input stream are rewound, and the descriptor marks it uncompressed with
                    // level -1. This requires a seekable input stream.
                    storageStream.Position = originalStart;
                    ZipCompressed = false;
                    CompressionLevel = -1;
                    file.zipCompressed = ZipCompressed;
                    file.zipOriginalCompressionLevel = CompressionLevel;
                    DataStream.Position = 0;
                }
            }
            
            if (!ZipCompressed)
            {
                // Copies in fileChunkSize blocks until Read returns zero.
                byte[] bValues = new byte[fileChunkSize];
                int totalBytesRead = 0;

                totalBytesRead = DataStream.Read(bValues, 0, bValues.Length);
                while (totalBytesRead > 0)
                {
                    storageStream.Write(bValues, 0, totalBytesRead);
                    totalBytesRead = DataStream.Read(bValues, 0, bValues.Length);
                }
                // The length is taken from the whole input stream, so the input is expected to
                // start at position 0.
                file.length = (int)DataStream.Length;
            }

            // For a duplicate key the first descriptor is kept, although the new bytes have
            // already been written and counted in the total.
            _totalStorageSize += file.length;
            if (!_items.ContainsKey(ItemID))
                _items.Add(ItemID, file);
        }



        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// The IEntity properties from here to UILocale throw NotSupportedException on any access,
        /// except Url, ChildContainers and UILocale, which just store values.
        /// </summary>
        public Guid EntityId
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public string EntityName
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public string Url { get; set; }

        public string RepositoryId
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Brabefen.Entities.EntityFillLevel FillLevel
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Enum ContentFillLevel
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public string Author
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public string Editor
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public DateTime Created
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public DateTime Modified
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public IEntity ParentEntity
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// The backing field is not serialized, so this is null after deserialization.
        /// </summary>
        public IEntity[] ChildContainers
        {
            get { return _childContainers; }
            set { _childContainers = value; }
        }

        public string ParentRepositoryId
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Brabefen.Entities.LogicalContainerType LogicalContainerType
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public string RootRelativeUrl
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public bool IsContainer
        {
            get
            {
                throw new System.NotSupportedException();
            }
        }

        public bool IsAnchorPoint
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public int UILocale { get; set; }

        /// <summary>
        /// Releases all resources used by this Bitbucket.
        /// </summary>
        public void Clear()
        {
            // The order matters: the package stream is closed before the file handles it spans,
            // and UnlockBitBucket closes the handles before the cache is dropped. Items are
            // cleared last, so a later FileStreams rebuild is empty.
            if (_packageDataStream != null)
            {
                _packageDataStream.Close();
                _packageDataStream = null;
            }
            if (_fileStreams != null)
            {
                UnlockBitBucket();
                _fileStreams.Clear();
                _fileStreams = null;
            }
            if (_items != null)
                _items.Clear();
        }

        /// <summary>
        /// Replaces the EventId of the saved entity with the one specified.
        /// </summary>
        public void UpdateKey(Guid EventId, string OldItemID, string NewItemID)
        {
            // Both ids get the event id prefix and are passed on as full keys.
            UpdateKey(string.Format("{0}{1}", EventId, OldItemID),
                        string.Format("{0}{1}", EventId, NewItemID));
        }

        /// <summary>
        /// Keys are sanitized like item ids. A missing old key does nothing, and an existing new
        /// key throws ArgumentException before anything changes. The descriptor moves unchanged, so
        /// the data's location is kept.
        /// </summary>
        public void UpdateKey(string OldKey, string NewKey)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidChar in invalidChars)
                OldKey = OldKey.Replace(invalidChar.ToString(), string.Empty);
            foreach (char invalidChar in invalidChars)
                NewKey = NewKey.Replace(invalidChar.ToString(), string.Empty);

            if (_items.ContainsKey(OldKey))
            {
                if (_items.ContainsKey(NewKey))
                    throw new System.ArgumentException();
                fileDesc file = (fileDesc)_items[OldKey];
                _items.Remove(OldKey);
                _items[NewKey] = file;
            }
        }

        /// <summary>
        /// Determines if the bitbucket has the requested item.
        /// </summary>
        internal bool Contains(Guid EventId, string ItemID)
        {

            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidChar in invalidChars)
                ItemID = ItemID.Replace(invalidChar.ToString(), string.Empty);

            bool bfound = false;
            string key;
            key = string.Format("{0}{1}", EventId, ItemID);
            // Tries the event-prefixed key first and then the bare sanitized id, which lets merge
            // pass a whole key with Guid.Empty.
            bfound = _items.ContainsKey(key);
            if (!bfound)
            {
                key = ItemID;
                bfound = _items.ContainsKey(key);
            }
            return bfound;
        }


        /// <summary>
        /// Gets the data stored with the ID = ItemID passed in.
        /// Throws an exception if the ItemID is not found.
        /// </summary>
        public byte[] GetItem(Guid EventId, string ItemID)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidChar in invalidChars)
                ItemID = ItemID.Replace(invalidChar.ToString(), string.Empty);

            // The nullable descriptor tells a missing key apart. The Hashtable indexer returns
            // null for an absent key, and unboxing null to fileDesc throws; the empty catch
            // swallows that, leaving chart null.
            fileDesc? chart = null;
            string key;
            key = string.Format("{0}{1}", EventId, ItemID);
            try
            {
                chart = (fileDesc)_items[key];
            }
            catch { }
            if(chart == null)
            {
                key = ItemID;
                try
                {
                    chart = (fileDesc)_items[key];
                }
                catch { }
            }

            if (chart == null)
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_BITBUCKET_ITEM"));

            Stream stream = null;
            bool closeStream = false;
            int length = chart.Value.length;

            long storageLength = -1;
            byte[] bytes = null;
            FileStream storageStream = null;
            try
            {
                
                string fileName = chart.Value.FileStreamName;
                // Consolidated items are read from prefix plus storage extension with no length
                // check. Separate items get the prefix if it is missing and pass their recorded
                // length, so loadFileStream rejects an empty file.
                if (Path.GetExtension(fileName) == StorageFileExtension)  //  if storage is consolidated file.
                {
                    fileName = string.Format("{0}{1}", _streamFilePrefix, StorageFileExtension);
                    storageLength = -1;
                }
                else
                {
                    if (!fileName.StartsWith(_streamFilePrefix))
                        fileName = string.Format("{0}{1}", _streamFilePrefix, fileName);
                    storageLength = length;
                }
                // The stored name is the cache key, so all consolidated items share a single
                // handle.
                stream = loadFileStream(chart.Value.FileStreamName, fileName, storageLength);

                int bPosition = 0;
                // The seek is absolute every time because the shared handle's position stays
                // wherever the last read or write ended.
                stream.Seek(chart.Value.startPos, SeekOrigin.Begin);
                if (chart.Value.zipCompressed)
                {
                    using (MemoryStream zipStream = new MemoryStream())
                    {
                        // The compressed payload passes through RecompressFile with the saved
                        // level and is returned whole, and the recorded length is not used in this
                        // branch.
                        ZipHelper.RecompressFile(stream, zipStream, chart.Value.zipOriginalCompressionLevel);
                        bytes = zipStream.ToArray();
                    }
                }
                else
                {
                    bytes = new byte[length];
                    byte[] bValues = new byte[fileChunkSize];
                    int bytesRead = 0;
                    int totalBytesRead = 0;
                    // Each read is capped at the bytes still owed, so a shared file is never read
                    // past this item. For a length of 2,621,440 with a 1,048,576 buffer, the reads
                    // are 1,048,576, 1,048,576 and 524,288, then a request for 0 bytes returns 0
                    // and ends the loop.
                    int bytesToRead = Math.Min(length, bValues.Length);
                    bytesRead = stream.Read(bValues, 0, bytesToRead);
                    while (bytesRead > 0)
                    {
                        Array.Copy(bValues, 0, bytes, bPosition, bytesRead);
                        bPosition = bPosition + bytesRead;
                        totalBytesRead = totalBytesRead + bytesRead;
                        bytesToRead = Math.Min(length - totalBytesRead, bValues.Length);
                        bytesRead = stream.Read(bValues, 0, bytesToRead);
                    }
                }
            }
            catch (IOException ex)
            {
                // IO failures are rethrown as ReplicatorException with the original message kept.
                throw new ReplicatorException(ex.Message, true);
            }
            finally
            {
                // The handle belongs to the FileStreams cache and stays open for reuse until
                // UnlockBitBucket or Clear releases it.
                if (stream != null && closeStream)
                    stream.Close();
            }
            return bytes;
        }

        /// <summary>
        /// Retrieves a file from the package from the specified file name and places it in the file location identified.
        /// </summary>
        public void GetItem(Guid EventId, string ItemID, string FileDestination)
        {
            // Resolves the item the same way as the byte-array overload, then streams it into
            // FileDestination instead of building an array.
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidChar in invalidChars)
                ItemID = ItemID.Replace(invalidChar.ToString(), string.Empty);

            fileDesc? chart = null;
            string key;
            key = string.Format("{0}{1}", EventId, ItemID);
            try
            {
                chart = (fileDesc)_items[key];
            }
            catch { }
            if (chart == null)
            {
                key = ItemID;
                try
                {
                    chart = (fileDesc)_items[key];
                }
                catch { }
            }

            if (chart == null)
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_BITBUCKET_ITEM"));

            Stream stream = null;
            bool closeStream = false;
            int length = chart.Value.length;
            long storageLength = -1;

            byte[] bValues = new byte[fileChunkSize];

            try
            {
                string fileName = chart.Value.FileStreamName;
                if (Path.GetExtension(fileName) == StorageFileExtension)  //  if storage is consolidated file.
                {
                    fileName = string.Format("{0}{1}", _streamFilePrefix, StorageFileExtension);
                    length = -1;
                }
                else
                {
                    if (!fileName.StartsWith(_streamFilePrefix))
                        fileName = string.Format("{0}{1}", _streamFilePrefix, fileName);
                    storageLength = length;
                }
                stream = loadFileStream(chart.Value.FileStreamName, fileName, storageLength);

                stream.Seek(chart.Value.startPos, SeekOrigin.Begin);

                // File.Create overwrites any existing destination file.
                using (FileStream write = File.Create(FileDestination))
                {
                    if (chart.Value.zipCompressed)
                    {
                        ZipHelper.RecompressFile(stream, write, chart.Value.zipOriginalCompressionLevel);
                    }
                    else
                    {
                     
                        int bytesRead = 0;
                        int totalBytesRead = 0;
                        // Uses the same bounded block copy as the byte-array overload, writing
                        // each block straight to the destination.
                        int bytesToRead = Math.Min(chart.Value.length, bValues.Length);
                        bytesRead = stream.Read(bValues, 0, bytesToRead);
                        while (bytesRead > 0)
                        {
                            write.Write(bValues, 0, bytesRead);
                            totalBytesRead = totalBytesRead + bytesRead;
                            bytesToRead = Math.Min(chart.Value.length - totalBytesRead, bValues.Length);
                            bytesRead = stream.Read(bValues, 0, bytesToRead);
                        
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                throw new ReplicatorException(ex.Message, true);
            }
            finally
            {
                if (stream != null && closeStream)
                    stream.Close();
            }
        }


        /// <summary>
        /// Ensures that a consolidated file exists.  This will cause individual packaged files to be transferred
        /// to a single physical storage location.
        /// </summary>
        public bool PrepareStorage()
        {
            // Checks each known stream file on disk, using an open handle's name or else a path
            // rebuilt from the prefix. In key order, a non-empty file sets the result, an empty
            // one leaves it unchanged, and a missing one clears it, so the last decisive file
            // wins.
            if (!_storagePrepared)
            {
                foreach (string file in FileStreams.Keys)
                {
                    string prefixedFileName;
                    if(FileStreams[file] == null)
                    {
                        string consolidatedFile;
                        if (Path.GetExtension(file) == StorageFileExtension)
                            consolidatedFile = string.Format("{0}{1}", _streamFilePrefix, StorageFileExtension);
                        else if (!file.StartsWith(_streamFilePrefix))
                            consolidatedFile = string.Format("{0}{1}", _streamFilePrefix, file);
                        else
                            consolidatedFile = file;
                        prefixedFileName = combineStoragePath(consolidatedFile);
                    }
                    else
                        prefixedFileName = FileStreams[file].Name;

                    if (File.Exists(prefixedFileName))
                    {
                        FileInfo info = new FileInfo(prefixedFileName);
                        if (info.Length > 0) //  can't seem to find a means to create zerobyte placeholder files.
                            _storagePrepared = true;
                    }
                    else
                    {
                        // In consolidated mode a missing file can be supplied by moving the
                        // temp-extension file into place. Without that file the loop stops with
                        // false.
                        if (!_individualStreams)
                        {
                            string tmpFileName = string.Format("{0}{1}", _streamFilePrefix, TempStorageFileExtension);
                            string tmpPrefixedFileName = Path.Combine(_filePath, tmpFileName);

                            if (File.Exists(tmpPrefixedFileName))
                            {
                                File.Move(tmpPrefixedFileName, prefixedFileName);
                                _storagePrepared = true;
                                continue;
                            }
                            _storagePrepared = false;
                            break;
                        }
                        // With separate files, a missing one clears the flag but checking carries
                        // on with the next file.
                        _storagePrepared = false;
                    }
                }
            }
           
            return _storagePrepared;
        }

        public void LockBitBucket()
        {
        }
        public void UnlockBitBucket()
        {
            //dispose of file handles.
            if (_fileStreams != null)
            {
                // The keys are copied first because the dictionary is cleared and refilled, so
                // each stream name survives with a null handle and a later load reopens it.
                string[] keys = new string[_fileStreams.Count];
                _fileStreams.Keys.CopyTo(keys, 0);

                foreach (KeyValuePair<string, FileStream> pair in _fileStreams)
                {
                    if (pair.Value != null)
                        pair.Value.Close();
                }

                _fileStreams.Clear();
                foreach (string key in keys)
                {
                    _fileStreams[key] = null; //  this is done so that the enumerations task above will run without an exception
                                              //  and no future key list management will have to be performed.
                }

            }
        }

		/// <summary>
		/// This function generates an xml structure from the storage hash by adding them to an
		/// element named Files that is returned.  One later retrieval is decoupled at the API
		/// level, the data can be retrieved by api call which returns a byte array of the data.
		/// </summary>
		internal XmlElement saveToXml(XmlDocument XmlDoc, string XmlNamespace, string ElementName)
		{
			XmlElement XmlFiles  = XmlDoc.CreateElement("rep", "Files", XmlNamespace);
            XmlAttribute attr = null;
            // ConsolidatedStorage is only ever written as true, and its absence tells loadXML that
            // the items use separate files.
            if (!_individualStreams)
            {
                attr = XmlFiles.Attributes.Append(XmlDoc.CreateAttribute("ConsolidatedStorage"));
                attr.Value = System.Xml.XmlConvert.ToString(!_individualStreams);
            }
			// Items are written in Order, and loadXML numbers them by arrival, so loading rebuilds
			// the same order.
			var ordered = from DictionaryEntry s in _items
                              orderby ((fileDesc)s.Value).Order
                              select s;
			foreach(DictionaryEntry de in ordered)
			{
				XmlElement XmlFile = XMLHelpers.CreateElement(XmlDoc, "File", XmlNamespace);
				XmlFiles.AppendChild(XmlFile);
				//Set the id for the tile.
				attr = XmlFile.Attributes.Append(XmlDoc.CreateAttribute("ID"));
				// ID holds the full stored key, event id included, so it loads back unchanged.
				attr.Value = de.Key.ToString();
				//Set the name of the file
				attr = XmlFile.Attributes.Append(XmlDoc.CreateAttribute("PackagedName"));
				attr.Value = ((fileDesc)de.Value).FileStreamName;
				//Set the start position
				attr = XmlFile.Attributes.Append(XmlDoc.CreateAttribute("StartPosition"));
				attr.Value = ((fileDesc)de.Value).startPos.ToString();
				//Set the length
				attr = XmlFile.Attributes.Append(XmlDoc.CreateAttribute("Length"));
				attr.Value = ((fileDesc)de.Value).length.ToString();
                attr = XmlFile.Attributes.Append(XmlDoc.CreateAttribute("ZipCompressed"));
                attr.Value = System.Xml.XmlConvert.ToString(((fileDesc)de.Value).zipCompressed);
                attr = XmlFile.Attributes.Append(XmlDoc.CreateAttribute("ZipOriginalCompressionLevel"));
                attr.Value = ((fileDesc)de.Value).zipOriginalCompressionLevel.ToString();
			}

			return XmlFiles;
		}

		/// <summary>
		/// Populate the bitBucket items from the "Files" structures in the XMLDocument
		/// that is passed in.
		/// </summary>
		internal void loadXML(XmlElement Element)
		{
            // A missing attribute means separate streams; otherwise the flag is the inverse of the
            // parsed value.
            if (string.IsNullOrEmpty(Element.GetAttribute("ConsolidatedStorage")))
                _individualStreams = true;
            else
			    _individualStreams = !bool.Parse(Element.GetAttribute("ConsolidatedStorage"));
			//Initialize the Items hash
            foreach (XmlElement XmlFile in Element.ChildNodes)
			{
				//Make sure hash doesn't already contain an item with the same key.
				if (!_items.ContainsKey(XmlFile.GetAttribute("ID")))
				{
					fileDesc chart = new fileDesc();
					// A missing or malformed numeric or boolean attribute makes Parse throw, and
					// any items already added stay in place.
					chart.startPos = int.Parse(XmlFile.GetAttribute("StartPosition"));
					chart.length = int.Parse(XmlFile.GetAttribute("Length"));
                    chart.zipCompressed = bool.Parse(XmlFile.GetAttribute("ZipCompressed"));
                    chart.zipOriginalCompressionLevel = short.Parse(XmlFile.GetAttribute("ZipOriginalCompressionLevel"));
					chart.FileStreamName = XmlFile.GetAttribute("PackagedName");
					// Order continues from the current count, so loading into a non-empty bucket
					// extends the existing numbering.
					chart.Order = _items.Count;

                    // Registering the name with a null handle lets loadFileStreams or GetItem open
                    // the file later on demand.
                    if (!FileStreams.ContainsKey(chart.FileStreamName))
                        FileStreams[chart.FileStreamName] = null; //  indicate that the file is added and will be loaded later.

					_items.Add(XmlFile.GetAttribute("ID"), chart);
				}
			}
            _prefixedStorageFiles = null;  //  force rebuild with data retrieving later.
		}

        #region IDisposable Members

        public void Dispose()
        {
            // The flag guard means repeated calls clear the bucket only once.
            if (!_disposed)
            {
                Clear();
                _disposed = true;
            }
        }

        #endregion

        #region IEntity Members



        /// <summary>
        /// Both IEntity XML methods throw, and saveToXml and loadXML are the serialization path
        /// this class uses.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            throw new NotSupportedException();
        }

        public void LoadXML(XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
