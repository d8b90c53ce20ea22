using System;
using System.Collections.Generic;
using System.Linq;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.Interfaces
{
    public enum ReplicationDirection
    {
        Unknown = -1,
        Outbound,
        Inbound,
        Both
    };

    public enum MapFamilyType
    {
        System,
        SharePoint,
        // The families kept in the configuration database only, without a replication group: the system families.
        Subscriber = System,
    };

    /// <summary>
    /// Values are single bits, so formats can be combined; for example, Binary | XML_Full is 5.
    /// </summary>
    [Flags]
    public enum PackageFormat
    {
        Binary = 1,
        XML_Minimal = 2,
        XML_Full = 4,
        Compressed = Binary,
        User = 16,
        ContentOnly = 32,
        nap = 64,
        pkg = Binary,
        OnFile = Binary | XML_Minimal | XML_Full
    };

    /// <summary>
    /// Members are bits that combine; for example, Metadata | RDCSignatures is 0x12. None is 0, so
    /// HasFlag(None) is true for every value; test for it with equality instead. Full sits far
    /// above the low bits at 0x2000.
    /// </summary>
    [Flags]
    public enum PackageDataState
    {
        [StringValue("")]
        None = 0x00, //Data that is empty or otherwise indeterminate like manifest or DataState (for status pkgs)
        [StringValue("Manifest")]
        Manifest = 0x01,
        [StringValue("Metadata")]
        Metadata = 0x02,
        [StringValue("RDC Source Data")]
        RDCSourceData = 0x04, //File Metadata in the RDC Cab 
        [StringValue("Data")]
        Data = 0x08, // Empty RDC Cab or partial RDC Cab (content and/or metadata)
        [StringValue("RDC Signatures")]
        RDCSignatures = 0x10, //Meaning it contains an RDC Cab with Signature data: could be partial (Just data) or complete (Data + Metadata)
        [StringValue("RDC Need List")]
        RDCNeedList = 0x20, //will strip the RDC Cabs of other data: only used for return packages
        [StringValue("LDC Need List")]
        LDCNeedList = 0x40,
        [StringValue("Full")]
        Full = 0x2000,
        [StringValue("Attributes")]
        Attributes = 0x80,
        [StringValue("RDC Attributes")]
        Attributes_RDC = 0x100,
        [StringValue("LDC Attributes")]
        Attributes_LDC = 0x200,
        [StringValue("LDC")]
        LDC = 0x400,
        [StringValue("LDC New")]
        LDC_New = 0x800,
        [StringValue("Blocks")]
        Blocks = 0x1000,
        [StringValue("Adaptive Local")]
        Adaptive_10_Local = Metadata,
        [StringValue("Source")]
        Source = 0x4000,
        [StringValue("Source Data Blocks File")]
        SourceDataBlocksFile = 0x10000,
        [StringValue("Memory")]
        Memory = 0x20000,
        [StringValue("System")]
        System = 0x40000,
        [StringValue("Source Package Data Available")]
        SourcePackageDataAvailable = 0x80000,
        [StringValue("No Data Required")]
        NoDataRequired = 0x100000,
        [StringValue("Required Package Generated")]
        RequiredPackageGenerated = 0x200000,
        [StringValue("Required Data Part Generated")]
        RequiredDataPartGenerated = 0x400000,
        [StringValue("Ready")]
        Ready = 0x800000,
        [StringValue("All Package Data Received")]
        AllPackageDataReceived = 0x1000000,
        [StringValue("Compressed")]
        Compressed = 0x2000000,
        [StringValue("Encrypted")]
        Encrypted = 0x4000000,
        [StringValue("Encrypted Compressed")]
        EncryptedCompressed = Encrypted | Compressed,
        [StringValue("Unknown")]
        Unknown = None,
        [StringValue("Not Present")]
        NotPresent = 0x8000000,
        [StringValue("Pending")]
        Pending = 0x10000000
    };

    /// <summary>
    /// Negative members lie off the numbered run. From New = 0 the rest count up implicitly:
    /// Extract 1, Accepted 2, Building 3, Built 4, Received 5, Applying 6, Applied 7. Inserting a
    /// member here shifts every later number.
    /// </summary>
    public enum PackageState
    {
        // Not principaly Error or IO but can be set for those errors
        Invalid = -100,
        PreProcess = -4,
        Unknown = -3,

        /// <summary>
        /// Server determined no replication needed for this package.
        /// </summary>
        [StringValue("Replication Not Needed")]
        ReplicationNotNeeded = -2,

        /// <summary>
        /// A package was also set originally but its gone
        /// </summary>
        [StringValue("Missing Package")]
        Missing = -1,

        /// <summary>
        /// Outgoing Package with no files in it
        /// Value is 0
        /// </summary>
        [StringValue("New Package")]
        New = 0,

        /// <summary>
        /// Server received an incoming package from Client-Waiting
        /// </summary>
        [StringValue("Waiting to Extract")]
        Extract,

        /// <summary>
        /// Server processed the package, order it, prepare it for building (use full support)
        /// </summary>
        [StringValue("Accepted Package")]
        Accepted,

        /// <summary>
        /// The package is in the middle of building, when the package is built but
        /// not changed to built yet the client cant get it
        /// </summary>
        [StringValue("Building Package")]
        Building,

        /// <summary>
        /// Outgoing Full Support Package is built
        /// Only set when the server has it, not the client
        /// </summary>
        [StringValue("Package Built")]
        Built,

        /// <summary>
        /// Incoming Package. Server does not know about until Client posts its entity
        /// Client is waiting
        /// </summary>
        [StringValue("Received Package")]
        Received,

        /// <summary>
        /// Incoming Full Support Package is applying
        /// Waiting for Full Support Package to be built or for replacement package
        /// </summary>
        [StringValue("Applying Package")]
        Applying,

        /// <summary>
        /// Incoming Full Support Package applied supip.
        /// </summary>
        [StringValue("Package Applied")]
        Applied,

        Exported = 9,
        StagedForRemote,
        Removed,
        Rollback,
        Cancelled,

        // The alert state a package connection is made with (-3, none): nothing sent yet.
        NotSent = Unknown,

        // States the web services (ReplicationHandler, AdaptiveHandler) set. A package a remote farm
        // cascades is created to be preprocessed, as processPackage takes an inbound package.
        Creating = PreProcess,
        Transferring = 51,
        TransferComplete = 52,
        Aborted = 53
    };

    /// <summary>
    /// Only Active (0) and Completed (1) are non-negative; every other status, down to Cancelled at
    /// -1000, is below zero.
    /// </summary>
    public enum PackageStatus
    {
        Cancelled = -1000,
        Transferred = -5,
        Unknown = -4,
        Error = -3,
        Conflict = -2,
        Warning = -1,
        Active = 0,
        Completed = 1,
        Waiting = 2,
        NotApplicable = 3,
        NotFound = 4,
        NotSent = 5,
        SourcePackager = 6,
        PackageHasAlreadyBeenProcessed = 7,
        All = -6,
        TimedOut = -7,
        Attention = 50,
        Success = 51
    };

    /// <summary>
    /// State, Direction and LocalStatus are read-only through this contract. DataState,
    /// RepositoryId, PrevSequenceNumber, FamilyId and Destination can be assigned.
    /// </summary>
    public interface IReplicationPackage
    {
        Guid PackageID { get; }
        string Name { get; }
        /// <summary>
        /// SHA1 of any one of the events that make up this package
        /// </summary>
        string RepositoryId { get; set; }
        ReplicationDirection Direction { get; }
        int SourceServerID { get; }
        PackageState State { get; }
        PackageDataState DataState { get; set; }
        PackageStatus LocalStatus { get; }
        IClassification Classification { get; }
        bool Adaptive { get; }
        bool SpecificServerSet { get; }
        List<IReplicationGroup> SpecificReplicationGroups { get; }
        Guid TargetID { get; }
        Guid SiteID { get; }
        Guid WebID { get; }
        /// <summary>
        /// The id of the webapp from which this package originated.
        /// </summary>
        Guid OriginWebApplicationId { get; }
        string SequenceKey { get; }
        long SequenceNumber { get; }
        Guid PrevPackageID { get; }
        long PrevSequenceNumber { get; set; }
        Guid FamilyId { get; set; }
        /// <summary>
        /// Similiar to FamilyId, except it just gives us the local FamilyId
        /// as opposed to the Origin FamilyId.
        /// </summary>
        Guid LocalFamilyId { get; }
        Guid ReplicationObjectID { get; }
        string Destination { get; set; }
        string QueueSetName { get; }
        int EventCount { get; }

        #region Timestamps
        /// <summary>
        /// Local DateTime for when this package was created on the remote side.
        /// </summary>
        DateTime CreatedDate { get; }
        /// <summary>
        /// The UTC time on the server that is origin of this package
        /// </summary>
        DateTime LocalCreatedDate { get; }

        /// <summary>
        /// Local DateTime for when this package was modified on the remote side.
        /// </summary>
        DateTime Modified { get; }
        /// <summary>
        /// The UTC time on the server that is origin of this package
        /// </summary>
        DateTime LocalModifiedTime { get; }
        #endregion
        void Update();
        void Delete();
    }

    /// <summary>
    /// Dispose is declared here, but this interface does not extend IDisposable. A using block over
    /// a variable of this type will not compile, so Dispose must be called explicitly.
    /// </summary>
    public interface IReplicationPackageCollection : System.Collections.ICollection
    {
        int ConnectionUpdateFilter { get; set; }

        IReplicationPackage Add(IReplicationPackage ExistingPackage);
        IReplicationPackage this[Guid PackageId] { get; }
        
        void Refresh();
        void Dispose();
    }
};
