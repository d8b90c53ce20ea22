/*
 * Converts between an InfoPath template held as bytes and the files inside its CAB archive, going
 * through temporary files. Unpack writes the bytes to a temporary file, extracts it into a fresh
 * directory under the temp path and returns that directory; Pack goes the other way and returns
 * the archive bytes. Both methods remove the temporary archive file, but the unpacked directory is
 * left for the caller, who can remove it with TryDeleteDirectory. Packing and unpacking failures
 * are logged and rethrown as ReplicatorException, while the delete helpers log and return false.
 */
using System;

using Microsoft.Deployment.Compression.Cab;
using System.IO;
using Lorvevex.Replicator.Utilities;
using Microsoft.Deployment.Compression;
using Brabefen.Replicator;

namespace Brabefen.Replicator.Utilities.InfoPath
{
    internal class CABHelper
    {
        /// <summary>
        /// Writes the given byte array to a temporary file and
        /// then uses Microsoft.Deployment.Compression.Cab to unpack the file
        /// contents into a new temporary directory
        /// </summary>
        public static string Unpack(byte[] fileBytes)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::Unpack", "Start");
            }
            // Starts null so that the finally block skips deletion when GetTempFileName itself
            // fails.
            string tmp = null;
            
            string workingDirectory = "";            
            try
            {
                // GetTempFileName creates an empty file, which is why the next line can open it
                // with FileMode.Open instead of creating it.
                tmp = Path.GetTempFileName();
                FileStream outfile = File.Open(tmp, FileMode.Open);
                outfile.Write(fileBytes, 0, fileBytes.Length);
                outfile.Flush();
                outfile.Close();
                workingDirectory = Path.GetTempPath();
                // A new GUID gives each call its own directory, so two unpacks never extract into
                // the same place.
                workingDirectory = Path.Combine(workingDirectory, Guid.NewGuid().ToString());

                CabInfo ci = new CabInfo(tmp);
                // The temporary archive file in tmp is deleted in the finally block.
                ci.Unpack(workingDirectory);
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "CABHelper::Unpack" + Environment.NewLine + " ERROR=" + ex.Message);
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("CABHelper::Unpack", "ERROR=" + ex.Message);
                }
                // Any failure, including a null byte array, reaches the caller as this wrapped
                // exception after logging, and the temporary file is still removed by the finally
                // block.
                throw new ReplicatorException("InfoPath template unpacking failed.", ex);
            }
            finally
            {
                TryDeleteFile(tmp);
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::Unpack", "End");
            }

			// The directory is not deleted here, so each successful call leaves one directory
			// behind until TryDeleteDirectory is called on it.
			return workingDirectory;
        }

        /// <summary>
        /// Packs the folder dirPath into a CAB file and returns the resultant
        /// CAB file as a byte array
        /// </summary>
        public static byte[] Pack(string dirPath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::Pack", "Start");
            }
            
            byte[] returnFile = null;
            // Created outside the try block, so a failure to create the temporary file is not
            // wrapped in ReplicatorException.
            string tmp = Path.GetTempFileName();

            try
            {                
                CabInfo ci = new CabInfo(tmp);
                // The false argument leaves out subdirectories, so only files directly inside
                // dirPath go into the archive.
                ci.Pack(dirPath, false, CompressionLevel.Max, null);
                
                // The archive is read fully into memory before the finally block deletes the file.
                returnFile = File.ReadAllBytes(tmp);
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "CABHelper::Unpack" + Environment.NewLine + " ERROR=" + ex.Message);
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("CABHelper::Unpack", "ERROR=" + ex.Message);
                }
                throw new ReplicatorException("InfoPath template packing failed", ex);
            }
            finally
            {
                // always clean up temp file
                TryDeleteFile(tmp);
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::Pack", "End");
            }
            
            return returnFile;
        }

        /// <summary>
        /// Recursively deletes a given directory
        /// </summary>
        public static bool TryDeleteDirectory(string directoryFilePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::TryDeleteDirectory", "Start");
            }
            
            bool success = false;
            // A null or empty path is skipped and reported as false.
            if (!string.IsNullOrEmpty(directoryFilePath))
            {
                try
                {
                    // The true argument also deletes all files and subfolders. Any failure is
                    // logged and turns into a false result rather than an exception.
                    Directory.Delete(directoryFilePath, true);
                    success = true;
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogException(ex, "CABHelper::TryDeleteDirectory DIRECTORY=" + directoryFilePath + Environment.NewLine + " ERROR=" + ex.Message);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("CABHelper::TryDeleteDirectory DIRECTORY=" + directoryFilePath, "ERROR=" + ex.Message);
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::TryDeleteDirectory", "End");
            }
            return success;
        }

        /// <summary>
        /// Deletes a file if it exists
        /// </summary>
        private static bool TryDeleteFile(string filePath)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::TryDeleteFile", "Start");
            }
            
            bool success = false;
            if (!string.IsNullOrEmpty(filePath))
            {
                try
                {
                    // File.Delete does not throw for a missing file, so a path that no longer
                    // exists still returns true.
                    File.Delete(filePath);
                    success = true;
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogException(ex, "CABHelper::TryDeleteFile FILE=" + filePath + Environment.NewLine + " ERROR=" + ex.Message);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("CABHelper::TryDeleteFile FILE=" + filePath, "ERROR=" + ex.Message);
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("CABHelper::TryDeleteFile", "End");
            }
            
            return success;
        }
    }
}
