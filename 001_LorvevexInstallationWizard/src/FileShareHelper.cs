using System;
using System.IO;

namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// Checks on the replicator's data folder.
    /// </summary>
    public class FileShareHelper
    {
        /// <summary>
        /// Free space the data folder's drive needs: 5 GB, as the prerequisite check asks of the
        /// system drive.
        /// </summary>
        private const long MIN_FREE_SPACE = 5000000000;

        /// <summary>
        /// True when the folder can be written as the given account.
        /// </summary>
        public bool VerifySharedFolderAccess(string path, string userName, string password)
        {
            return Lorvevex.Replicator.Replicator.VerifySharedFolderAccess(path, userName, password);
        }

        /// <summary>
        /// True when the drive of a local folder has the free space the data needs. A network
        /// path's space can't be read here and passes; a path that can't be read at all is
        /// refused with the reason in errorMessage.
        /// </summary>
        public bool VerifyFreeDiskSpace(string path, ref string errorMessage)
        {
            try
            {
                if (path.StartsWith(@"\\"))
                {
                    return true;
                }
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                return drive.AvailableFreeSpace >= MIN_FREE_SPACE;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
