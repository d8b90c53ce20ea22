using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Lorvevex.Replicator.Utilities;

using Microsoft.RDC;

using Brabefen.Replicator;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Used by ReplicatorNeedList to communicate what blocks of information are needed during replication
	/// </summary>
    [Serializable, System.Diagnostics.DebuggerDisplay("Type = {this.NeedType}, Size = {this.BlockLength}")]
	public class ReplicatorNeed {

        /// <summary>
        /// An enumeration of the types of data that can be included in a NeedList
        /// </summary>
        public enum ReplicatorNeedType : int { Both = -1, Source, Seed }

		/// <summary>
		/// The owning list supplies the data folder and the shared stream cache, so a need built
		/// without one fails when its path or stream is read.
		/// </summary>
		private ReplicatorNeedList _needList;

        /// <summary>
        /// Relative to the list's DataFolder unless rooted; its file name without extension must
        /// parse as a Guid whenever no id is given.
        /// </summary>
        private string _dataFile = string.Empty;

        /// <summary>
        /// Resolved lazily and not serialized, so after deserialization the path is rebuilt from
        /// the DataFolder of the list that then owns the need.
        /// </summary>
        [NonSerialized]
        private string _dataFilePath = null;

        private Guid _dataFileId = Guid.Empty;

		/// <summary>
		/// Indicates whether the data within this Need should be cached on the host server.
		/// This can improve the performance of future replications on a version that does not need to send
		/// data on its own, since no compression effort is required on the target server.  This should only
		/// be true if cacheing is enabled, if the data is of the file directory, 
		/// and if the latest data for a file resides in this need
		/// </summary>
		public bool CacheNeed { get; set; }

		/// <summary>
		/// The type of data found within the need (source blocks, seed blocks, or a combination of the two)
		/// </summary>
		public ReplicatorNeedType NeedType;

		/// <summary>
		/// The offset (in bytes) of the given data need in the file it's been requested
		/// </summary>
		public ulong FileOffset;

		/// <summary>
		/// The length (in bytes) of the data need
		/// </summary>
		public ulong BlockLength;

		/// <summary>
		/// Instantiates a new ReplicatorNeed from an RdcNeed object
		/// </summary>
		/// <param name="NeedList"></param>
		/// <param name="RDCNeed"></param>
		/// <param name="DataFile"></param>
		/// <param name="DataFileId"></param>
        public ReplicatorNeed(ReplicatorNeedList NeedList, RdcNeed RDCNeed, string DataFile, Guid DataFileId)
        {
            _needList = NeedList;
            // Every RDC block type other than seed data is treated as Source, so it counts toward
            // the bytes still to be received.
            if (RDCNeed.blockType == RdcNeedType.RdcNeedSeedData)
                this.NeedType = ReplicatorNeedType.Seed;
            else
                this.NeedType = ReplicatorNeedType.Source;

            _dataFile = DataFile;

            _dataFileId = DataFileId;

            this.FileOffset = RDCNeed.fileOffset;
            this.BlockLength = RDCNeed.blockLength;
        }
        
        /// <summary>
        /// Instantiates a new ReplicatorNeed from another ReplicatorNeed object
        /// </summary>
		/// <param name="NeedList"></param>
		/// <param name="Need"></param>
        public ReplicatorNeed(ReplicatorNeedList NeedList, ReplicatorNeed Need)
        {
            _needList = NeedList;
            this.NeedType = Need.NeedType;
            this.FileOffset = Need.FileOffset;
            this.BlockLength = Need.BlockLength;
            _dataFile = Need.DataFile;
            // Reading Id rather than the field means a source with no id parses one from its file
            // name here, and that throws if the name is not a Guid.
            _dataFileId = Need.Id;
        }

        /// <summary>
        /// Instantiates a new ReplicatorNeed by manually specifying parameters
        /// </summary>
        /// <param name="NeedList"></param>
        /// <param name="RepNeedType"></param>
        /// <param name="Offset"></param>
        /// <param name="Length"></param>
        /// <param name="DataFile"></param>
        /// <param name="DataFileId"></param>
        public ReplicatorNeed(ReplicatorNeedList NeedList, ReplicatorNeedType RepNeedType, ulong Offset, ulong Length, string DataFile, Guid DataFileId)
        {
            _needList = NeedList;
            this.NeedType = RepNeedType;
            this.FileOffset = Offset;
            this.BlockLength = Length;
            _dataFile = DataFile;
            _dataFileId = DataFileId;
        }

        /// <summary>
        /// Relative path to the data file within the package
        /// </summary>
        public string DataFile
        {
            get
            {
                return _dataFile;
            }
            internal set
            {
                _dataFile = value;
            }
        }

        /// <summary>
        /// Retrieves the DataFileId for this need.
        /// Note that the Id is parsed from the DataFile if the id was never specified.
        /// If it's expected to get the id from the data file, the data file should
        /// be specified before retrieving the id.
        /// </summary>
        public Guid Id
        {
            get
            {
                // Guid.Empty doubles as "not set", so an id of all zeros passed in is replaced by
                // the one parsed from the file name.
                if (_dataFileId == Guid.Empty)
                {
                    // Throws FormatException when the file name is not a Guid, and
                    // ArgumentNullException when DataFile is null.
                    _dataFileId = new Guid(Path.GetFileNameWithoutExtension(_dataFile));
                }

                return _dataFileId;
            }
            set
            {
                _dataFileId = value;
            }
        }

        /// <summary>
        /// Absolute path to the data file 
        /// </summary>
        public string DataFilePath
        {
            get
            {
                // Cached on first read, so changing DataFile or the list's DataFolder afterwards
                // does not change this path.
                if (_dataFilePath == null)
                {
                    _dataFilePath = this.DataFile;
                    // A rooted path, or an empty DataFolder, leaves the path as stored.
                    if (!Path.IsPathRooted(_dataFilePath) && !string.IsNullOrEmpty(_needList.DataFolder))
                        _dataFilePath = Path.Combine(_needList.DataFolder, _dataFilePath);
                }

                return _dataFilePath;
            }
        }

		/// <summary>
		/// FileStream opened on the data file
		/// </summary>
        public FileStream DataFileStream
        {
            get
            {
                // Keyed by the relative name, so every need that shares a data file also shares
                // one open stream, and its position moves for all of them.
                return _needList.RetrieveDataFileStream(_dataFile);
            }
        }
	}

	/// <summary>
	/// Represents a collection of blocks that are needed by either the source or seed during the replication
	/// process.
	/// </summary>
	[Serializable]
    public class ReplicatorNeedList : IDisposable
	{
		/// <summary>
		/// A list of needs requested
		/// </summary> 
		public ArrayList NeedList = new ArrayList();
		
		/// <summary>
		/// Indicates whether all source blocks have been retrieved
		/// </summary>
		public bool PackageFocused = false;

		/// <summary>
		/// Running total of Source block lengths; ReplaceNeedList starts it again from zero.
		/// </summary>
		private ulong _sourceByteCount;
		/// <summary>
		/// Zero means unknown, and then PercentageComplete reports 0.
		/// </summary>
		private ulong _fileSize;

        [NonSerialized]
        private string _dataFolder = string.Empty;

        [NonSerialized]
        private Hashtable _dataFileStreams = new Hashtable();

        #region constructors
		/// <summary>
		/// Initializes a new empty need list
		/// </summary>
		public ReplicatorNeedList()
		{
			_fileSize = 0;
		}
		
		/// <summary>
		/// Initializes a new need list with the size of the file being replicated
		/// </summary>
		/// <param name="FileSize">The expected size of the replicated file</param>
		public ReplicatorNeedList(ulong FileSize)
		{
			_fileSize = FileSize;
		}

		/// <summary>
		/// Initializes a new need list from an RdcNeedList
		/// </summary>
		/// <param name="FileSize">The final size of the file being replicated to guarantee consistency</param>
		/// <param name="RDCNeedList">The list of Rdc needs returned by the target server</param>
		/// <param name="SourceDataFile">The data file for the files source data found on the target server</param>
		/// <param name="SeedDataFile">The data file for the files seed data found on the source server</param>
		public ReplicatorNeedList(ulong FileSize, ArrayList RDCNeedList, string SourceDataFile, string SeedDataFile)
		{
			_fileSize = FileSize;
			foreach(RdcNeed n in RDCNeedList)
			{
				// An RDC block of any other type keeps an empty data file name, and building its
				// Guid from that throws.
				string sDataFile = string.Empty;
				switch(n.blockType)
				{
					case RdcNeedType.RdcNeedSeedData:
						sDataFile = SeedDataFile;
						break;
					case RdcNeedType.RdcNeedSourceData:
						sDataFile = SourceDataFile;
						break;
					default:
						break;
				}

				// The id always comes from the data file name, so both data file names must be
				// Guid strings.
				AddNeed(n, sDataFile, new Guid(Path.GetFileNameWithoutExtension(sDataFile)));
			}
		}
        #endregion

        #region Operations
        /// <summary>
        /// Copies a ReplicatorNeed into the NeedList.
        /// </summary>
        /// <param name="Need">The ReplicatorNeed to be added to the collection</param>
        /// <returns>A ReplicatorNeed copy </returns>
        public ReplicatorNeed AddNeed(ReplicatorNeed Need)
        {
            // The copy is re-parented to this list, so its path is resolved against this list's
            // DataFolder rather than the source list's.
            ReplicatorNeed n = new ReplicatorNeed(this, Need);
            addNeed(n);
            return n;
        }

		/// <summary>
		/// Adds a ReplicatorNeed to the NeedList
		/// </summary>
		/// <param name="Need">The ReplicatorNeed to be added to the collection</param>
        /// <param name="DataFile">The data file from which the replicator need is drawing data</param>
        /// <param name="DataFileId">ID of the data file</param>
        /// <returns>The ReplicatorNeed which has been added to the collection</returns>
        public ReplicatorNeed AddNeed(RdcNeed Need, string DataFile, Guid DataFileId)
		{
			ReplicatorNeed n = new ReplicatorNeed(this, Need, DataFile, DataFileId);
			addNeed(n);
			return n;
		}

        /// <summary>
        /// Manually specifies the parameters of a ReplicatorNeed and adds it to the NeedList
        /// </summary>
        /// <param name="RepNeedType"></param>
        /// <param name="Offset"></param>
        /// <param name="Length"></param>
        /// <param name="DataFile"></param>
        /// <param name="DataFileId"></param>
        /// <returns>The ReplicatorNeed which has been added to the collection</returns>
        public ReplicatorNeed AddNeed(ReplicatorNeed.ReplicatorNeedType RepNeedType, ulong Offset, ulong Length, string DataFile, Guid DataFileId)
        {
            ReplicatorNeed n = new ReplicatorNeed(this, RepNeedType, Offset, Length, DataFile, DataFileId);
            addNeed(n);
            return n;
        }

        private void addNeed(ReplicatorNeed Need)
		{
			this.NeedList.Add(Need);
			// Only Source bytes are counted, because seed blocks are already held locally and are
			// not waited on.
			if(Need.NeedType == ReplicatorNeed.ReplicatorNeedType.Source)
				_sourceByteCount += Need.BlockLength;
		}

		/// <summary>
		/// Replaces the needs with all of the ReplicatorNeed objects specified in the NeedList.  Sometimes updated lists are returned
		/// from the target server.
		/// </summary>
		/// <param name="NeedList">The ReplicatorNeedList of ReplicatorNeed objest to be added to this
		/// NeedList collection</param>
		public void ReplaceNeedList(ReplicatorNeedList NeedList)
		{
			// Replaces the existing needs: the current list and its byte count are cleared before
			// the updated needs are added.
			this.NeedList.Clear();
			_sourceByteCount = 0;
			foreach(ReplicatorNeed n in NeedList.NeedList)
			{
				this.AddNeed(n);
			}		
		}
        #endregion

		/// <summary>
		/// Reports each missing data file once by Id, even when several needs point at it; true
		/// only when every file exists.
		/// </summary>
		public bool ValidateDataFiles(out List<Guid> MissingDataFiles)
		{
			MissingDataFiles = new List<Guid>();

			foreach (ReplicatorNeed need in NeedList)
			{
				if (!File.Exists(need.DataFilePath) && !MissingDataFiles.Contains(need.Id))
				{
					MissingDataFiles.Add(need.Id);
				}
			}

			return (MissingDataFiles.Count == 0);
		}
		
		/// <summary>
		/// Returns a count of the total number of bytes that still need to be received.
		/// This number is used to determine whether the replication has completed.
		/// </summary>
		public ulong SourceByteCount
		{
			get { return _sourceByteCount; }
		}
		
		/// <summary>
		/// Returns the total size of the file which is being replicated
		/// </summary>
		public ulong FileSize
		{
			get { return _fileSize; }
		}

		/// <summary>
		/// Returns whether this server contains all of the blocks needed to complete the replication
		/// </summary>
		public bool TargetComplete
		{
			get
			{
				return (this.SourceByteCount == 0);
			}
		}

		/// <summary>
		/// Returns the percentage of the files blocks which have been transferred to the target server
		/// </summary>
		public uint PercentageComplete
		{
			get
			{
				if (this.FileSize == 0)
					return 0;
				// Example: FileSize 1000 with SourceByteCount 250 gives 75. If the source bytes
				// reach or exceed FileSize, 0 is reported.
				if (this.SourceByteCount >= this.FileSize)
					return 0;
				return (uint)((this.FileSize - this.SourceByteCount) * 100 / this.FileSize);
			}
		}

        public void Dispose()
        {
            if (_dataFileStreams != null)
            {
                // Close failures are swallowed so one bad stream does not stop the rest from being
                // closed.
                foreach (DictionaryEntry stream in _dataFileStreams)
                {
                    try
                    {
                        FileStream fs = (FileStream)stream.Value;
                        fs.Close();
                    }
                    catch { }
                }
            }
            // A fresh table lets the list open streams again after Dispose instead of handing back
            // closed ones.
            _dataFileStreams = new Hashtable();
        }

		public string DataFolder
		{
			get { return _dataFolder; }
			set { _dataFolder = value; }
		}

		public FileStream RetrieveDataFileStream(string DataFile)
		{
			if (_dataFileStreams == null)
			{
				_dataFileStreams = new Hashtable();
			}

			string filePath = DataFile;

			if (!Path.IsPathRooted(filePath) && !string.IsNullOrEmpty(this.DataFolder))
				filePath = Path.Combine(this.DataFolder, filePath);

			// The lookup uses the name as given, not the combined path, so the same relative name
			// under two folders would map to one stream.
			FileStream fs = (FileStream)_dataFileStreams[DataFile];

			if (fs == null)
			{
				try
				{
					// Opened read-only and kept until Dispose; every failure to open becomes a
					// ReplicatorException naming the data file.
					fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
					_dataFileStreams[DataFile] = fs;
				}
				catch
				{
					throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_SECURE_RDC_DATAFILE", new string[1] { DataFile }));
				}
			}

			return fs;
		}
    }
}
