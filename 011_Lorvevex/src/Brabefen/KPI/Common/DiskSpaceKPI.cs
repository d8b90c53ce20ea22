/*
 * Rates the free space of the volume holding a configured path against two megabyte thresholds,
 * and can report it as a flood bar of used versus total space. Evaluate expands environment
 * variables in FileSystemPath and checks that the folder exists when PathScope is Folder. It then
 * finds the volume with volumeOf, converts its byte counts to megabytes and maps free space to
 * Fail, Warning or Pass; any exception yields Fail. ResultantType then decides which result object
 * carries the figures.
 */
using System;
using System.IO;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks the free space (in MB) on the volume that holds FileSystemPath: below
    /// MinimumThreshold fails, below MaximumThreshold warns, otherwise passes. With the Folder
    /// scope the path must name an existing folder; with the Volume scope any path on the volume
    /// will do. Environment variables in the path (%TEMP%) are expanded.
    /// </summary>
    [Serializable]
    public class DiskSpaceKPI : KPIBase, IFileSystemConfigurationKPI, INumericalRangeKPI, IUserConfigurationKPI
    {
        #region Fields
        private string _fileSystemPath = string.Empty;
        private FileSystemScope _pathScope = FileSystemScope.Volume;
        private int _minimumThreshold = int.MinValue;
        private int _maximumThreshold = int.MaxValue;
        private string _userName = string.Empty;
        /// <summary>
        /// NonSerialized keeps the password out of the serialized form, unlike the other fields.
        /// The property exposes only a setter.
        /// </summary>
        [NonSerialized]
        private string _password = string.Empty;
        #endregion Fields

        #region Constructors
        public DiskSpaceKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public string FileSystemPath
        {
            get { return _fileSystemPath; }
            set { _fileSystemPath = value; }
        }

        [ExportSettings]
        public FileSystemScope PathScope
        {
            get { return _pathScope; }
            set { _pathScope = value; }
        }

        [ExportSettings]
        public int MinimumThreshold
        {
            get { return _minimumThreshold; }
            set { _minimumThreshold = value; }
        }

        [ExportSettings]
        public int MaximumThreshold
        {
            get { return _maximumThreshold; }
            set { _maximumThreshold = value; }
        }

        /// <summary>
        /// The account the path is reached with (a remote package path); kept with the settings.
        /// </summary>
        [ExportSettings]
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            set { _password = value; }
        }
        #endregion Public Properties

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo;
                double freeMB = 0;
                double totalMB = 0;
                // A null path becomes empty instead of throwing here; an empty path later fails in
                // Path.GetFullPath, inside the try. Variables that are not defined are left as
                // written.
                string path = Environment.ExpandEnvironmentVariables(this.FileSystemPath ?? string.Empty);

                try
                {
                    // With the Volume scope the path need not exist: GetFullPath only resolves it,
                    // and relative paths resolve against the process's current directory.
                    if (this.PathScope == FileSystemScope.Folder && !Directory.Exists(path))
                        throw new DirectoryNotFoundException(string.Format("The folder '{0}' does not exist.", path));

                    DriveInfo drive = volumeOf(Path.GetFullPath(path));
                    // Dividing by a double keeps the fraction. If anything above throws, free and
                    // total stay 0, and those zeros are what the flood bars then show.
                    freeMB = drive.AvailableFreeSpace / (1024.0 * 1024.0);
                    totalMB = drive.TotalSize / (1024.0 * 1024.0);

                    // Minimum is tested first with strict comparisons, so with Minimum 500 and
                    // Maximum 2000, 499.9 MB free fails, 1999.9 warns and 2000 passes.
                    if (freeMB < this.MinimumThreshold)
                        _KPIStatus = KPIStatus.Fail;
                    else if (freeMB < this.MaximumThreshold)
                        _KPIStatus = KPIStatus.Warning;
                    else
                        _KPIStatus = KPIStatus.Pass;

                    additionalInfo = string.Format("{0:N0} MB free of {1:N0} MB on {2} ({3}).", freeMB, totalMB, drive.Name, path);
                }
                catch (Exception x)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The free space of '{0}' could not be read: {1}", path, x.Message);
                }

                this.internalEvaluate();

                // Type2 also carries the expanded path, Type1 carries only used and total MB, and
                // any other type gets the plain result without figures. Used is total minus free:
                // 102400 total and 30720 free give 71680.
                if (this.ResultantType == KPIResultantType.KPIResultantFloodBarType2)
                    result = new KPIResultantFloodBarType2(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry, totalMB - freeMB, totalMB, path);
                else if (this.ResultantType == KPIResultantType.KPIResultantFloodBarType1)
                    result = new KPIResultantFloodBarType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry, totalMB - freeMB, totalMB);
                else
                    result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods

        #region Helper Methods
        /// <summary>
        /// The mounted volume whose root is the longest leading part of the full path.
        /// </summary>
        private static DriveInfo volumeOf(string fullPath)
        {
            // The longest matching root wins, so a volume mounted in a folder beats the drive it
            // sits on. For C:\Mounts\Data\Logs, both C:\ and C:\Mounts\Data\ match, and the longer
            // second root is kept.
            DriveInfo found = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                // Requiring a separator after the root stops C:\Data from matching
                // C:\DataOld\file, while the Equals test still lets a path equal to the root
                // itself match. Case is ignored.
                string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                if ((fullPath.Equals(root, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                    && (found == null || root.Length > found.RootDirectory.FullName.Length))
                    found = drive;
            }

            // Reached when no drive root begins the path, for example a UNC path. The IOException
            // ends in the caller's catch as Fail.
            if (found == null)
                throw new IOException(string.Format("No volume holds '{0}'.", fullPath));

            return found;
        }
        #endregion Helper Methods
    }
}
