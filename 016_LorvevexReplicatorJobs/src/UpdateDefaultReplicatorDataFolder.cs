/*
 * Changes the replicator's default UNC data folder, but only after checking that the folder can be
 * written to. The check uses the UNC user name and password already stored for the default path:
 * the job impersonates that account, confirms the folder exists, creates and deletes a temporary
 * file, and reverts. Only when that succeeds is the new path assigned and saved with
 * UpdateUNCDefaultPath.
 */
using System;
using Brabefen.Replicator;
using Lorvevex.Common;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class UpdateDefaultReplicatorDataFolder : IJob
    {
        /// <summary>
        /// This starts empty, so Execute rejects the job unless DataFolder was set.
        /// </summary>
        protected String _DataFolder = "";

        #region IJob Members

        public UpdateDefaultReplicatorDataFolder()
        {
        }

        public string Name
        {
            get { return "Update Default Replicator Data Folder"; }
        }

        public string Description
        {
            get
            {
                String buffer = "Updates the UNC path used for the replicator data folder by default." + Environment.NewLine;
                buffer += "DataFolder                   - Enter the UNC path to the folder to use for the default replicator data folder." + Environment.NewLine;
                buffer += Environment.NewLine;
                buffer += "Example:" + Environment.NewLine;
                buffer += "repadm -o UpdateDefaultReplicatorDataFolder -DataFolder \\\\UNC\\Data";
                return buffer;
            }
        }

        public string Help
        {
            get
            {
                String buffer = "Arguments:" + Environment.NewLine;
                buffer += "\t-DataFolder <DataFolder>" + Environment.NewLine;
                return buffer;
            }
        }

        public String DataFolder
        {
            get
            {
                return this._DataFolder;
            }
            set
            {
                this._DataFolder = value;
            }
        }

        public void Execute()
        {
            if (String.IsNullOrEmpty(DataFolder))
                throw new Exception("Data Folder parameter is mandatory.");
            Replicator replicator = new Replicator();
            // The credentials are the ones already stored for the default path, so the new folder
            // must be reachable by that same account.
            String userName = replicator.uncDefaultPath.UNCUserName;
            String password = replicator.uncDefaultPath.UNCPassword;
            bool blnUNCPathAccessible = VerifySharedFolderAccess(DataFolder, userName, password);

            if (!blnUNCPathAccessible)
            {
                throw new ReplicatorException("Unable to access the specified UNC path: " + DataFolder);
            }
            // The path is saved only after the access check passes; the stored credentials are
            // left as they were.
            replicator.uncDefaultPath.UNCPath = DataFolder;
            replicator.UpdateUNCDefaultPath();
            Output.WriteVerbose("Default replicator data folder updated.");
        }

        /// <summary>
        /// Returns false when impersonation fails, when the folder does not exist, or on any IO
        /// error. When impersonation succeeded, the identity is reverted in finally on every path.
        /// </summary>
        private bool VerifySharedFolderAccess(String path, String userName, String password)
        {
            bool output = true;
            Impersonator impersonator;
            try
            {
                // authenticate server access
                impersonator = new Impersonator(userName, password);
                impersonator.ImpersonateUser();
            }
            catch // most likely a login to server related exception
            {
                return false;
            }
            try
            {
                System.IO.DirectoryInfo folder = null;
                // Directory.Exists also returns false when the folder exists but the impersonated
                // account cannot see it, which counts as a failed check.
                if (System.IO.Directory.Exists(path))
                {
                    folder = new System.IO.DirectoryInfo(path);
                    // The probe name is unique, so no existing file in the folder is
                    // overwritten or deleted.
                    String probeFile = folder.FullName + "\\" + Guid.NewGuid().ToString("N") + ".tmp";
                    using (System.IO.StreamWriter writer = System.IO.File.CreateText(probeFile))
                    {
                        // create temp file to test access
                    }
                    // The file is removed right after creation, so success proves both create and
                    // delete rights.
                    System.IO.File.Delete(probeFile);
                }
                else
                {
                    output = false;
                }
            }
            catch
            {
                output = false;
            }
            finally
            {
                // Reverting here runs whether the probe succeeded or threw, so the process does
                // not keep the impersonated identity.
                impersonator.RevertToPreviousIdentity();
            }
            return output;
        }

        public virtual string PreExecuteStatus()
        {
            return string.Empty;
        }

        public virtual string PostExecuteStatus()
        {
            return string.Empty;
        }

        public IOutput Output { set; get; }

        #endregion
    }
}
