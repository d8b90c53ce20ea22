/*
 * Builds and rewrites zip archives with SharpZipLib. zipFiles creates one archive on disk from a
 * list of source paths and entry names. It checks each source for an exclusive lock before
 * streaming it in through writeFileToStream, uses AES when a password is given, and deletes the
 * partial archive if any step fails. RecompressFile copies every entry of an existing zip stream
 * into a new zip stream at a chosen level, leaving both caller streams open. isZipCompressedFile
 * decides by extension alone whether a file is a zip container.
 */
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lorvevex.Replicator.Utilities
{
    public class ZipHelper
    {
        /// <summary>
        /// Pairs the name an entry gets inside the archive with the disk path its bytes come from.
        /// </summary>
        public struct ZipFileDetails
        {
            public string TargetName;
            public string FilePath;
        }

        /// <summary>
        /// AES key size that zipFiles applies to every entry when it gets a non-empty password.
        /// </summary>
        public const int AESKEYSIZE = 256;

        public static bool isZipCompressedFile(string FileName)
        {
            bool retVal = false;

            // Case-insensitive match on the extension only; the file's contents are not examined,
            // and a name without an extension gives false.
            if( (Path.GetExtension(FileName).ToUpper() == ".DOCX") ||
                        (Path.GetExtension(FileName).ToUpper() == ".XLSX") ||
                        (Path.GetExtension(FileName).ToUpper() == ".PPTX") ||
                        (Path.GetExtension(FileName).ToUpper() == ".ZIP"))
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Returns the output stream's length once the new archive has been written.
        /// </summary>
        public static int RecompressFile(Stream InputStream, Stream OutputStream, int CompressionLevel)
        {
            int retVal = (int)InputStream.Length;

            using (ZipOutputStream zos = new ZipOutputStream(OutputStream))
            {
                // Neither zip wrapper owns its stream, so the caller's input and output streams
                // stay open after this method ends.
                zos.IsStreamOwner = false;

                // Default level is 6 
                zos.SetLevel(CompressionLevel);

                // read inside real Zip archive
                ZipInputStream zs = new ZipInputStream(InputStream);
                zs.IsStreamOwner = false;
                ZipEntry entry = zs.GetNextEntry();

                // Read from original archive
                byte[] buf = new byte[500000];
                while (entry != null)
                {
                    // Only the name and, when known, the size carry over from the source entry;
                    // other header fields come from the new entry's defaults.
                    ZipEntry newEntry = new ZipEntry(entry.Name);
                    // When the source header gives a size, the copy loop below reads exactly this
                    // many bytes; otherwise it reads to the end of the entry.
                    if (entry.Size >= 0) newEntry.Size = entry.Size;
                    zos.PutNextEntry(newEntry);

                    // Size is -1 when unknown, which makes remaining negative: each read then
                    // fills the whole buffer, and the loop ends on the first zero-length read.
                    // With a known size of 1,200,000 the reads take 500,000, 500,000 and 200,000
                    // bytes.
                    int remaining = (int)newEntry.Size;
                    while (remaining != 0) 
                    {
                        int len = zs.Read(buf, 0, remaining < 0 ? buf.Length : Math.Min(remaining, buf.Length));
                        // A known-size entry that runs out of data early is treated as a corrupt
                        // archive.
                        if (len == 0 && remaining > 0) 
                        {
                            throw new ZipException(Brabefen.Replicator.Utilities.ResourceText.GetString("UNABLE_TO_READ_ZIP_ENTRY", entry.Name));
                        }
                        if (len == 0) break;

                        zos.Write(buf, 0, len);
                        remaining -= len;
                    }

                    zos.CloseEntry();
                    entry = zs.GetNextEntry();
                }

                zos.Close();
                retVal = (int)zos.Length;
            }

            return retVal;
        }

        /// <summary>
        /// Opens a disk file read-only and adds it as entry DestFileName; a missing file raises
        /// FileNotFoundException before anything is written for it.
        /// </summary>
        public static void writeFileToStream(string FileName, int AESKeySize, string DestFileName, ZipOutputStream ZipOutputStream)
        {
            if (!File.Exists(FileName)) throw new FileNotFoundException(string.Format("Zip Failed, file not found. {0}", FileName), FileName);

            if (FileName.Length > 0)
            {
                using (FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    writeFileToStream(DestFileName, AESKeySize, fileStream, ZipOutputStream);
                }
            }
        }

        /// <summary>
        /// Adds the stream's whole content from position 0 as a new entry and takes ownership,
        /// disposing the FileStream on return. An AESKeySize of 0 means no AES for this entry. The
        /// entry is left open, and the next PutNextEntry or the disposal of the zip stream finishes
        /// it.
        /// </summary>
        public static void writeFileToStream(string FileName, int AESKeySize, FileStream FileStream, ZipOutputStream ZipOutputStream)
        {
            ZipEntry zipEntry = new ZipEntry(FileName);
            zipEntry.AESKeySize = AESKeySize;
            // Declaring the size up front lets the entry header carry it ahead of the data.
            zipEntry.Size = FileStream.Length;
            ZipOutputStream.PutNextEntry(zipEntry);
            FileStream.Position = 0;

            using (FileStream)
            {
                byte[] buffer = new byte[500000];
                while (true)
                {
                    int read = FileStream.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }

                    ZipOutputStream.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Single-file shortcut for zipFiles.
        /// </summary>
        public static void zipFile(string targetName, string filePath, string zipFileName, string Password, string QueueItemExtension, bool Compresss, bool AllowRetries)
        {
            zipFiles(new List<ZipFileDetails> { new ZipFileDetails { TargetName =targetName , FilePath =filePath } }, zipFileName, Password, QueueItemExtension, Compresss, AllowRetries);
        }

        public static void zipFiles(List<ZipFileDetails> FileNames, string ZipFileName, string Password, string QueueItemExtension, bool Compresss, bool AllowRetries)
        {
            if (FileNames.Count == 0)
            {
                throw new ArgumentException(Brabefen.Replicator.Utilities.ResourceText.GetString("ZIP_MUST_CONTAIN_FILES"), "FileName");
            }

            // The extension is appended as given, e.g. "item" plus ".tmp" gives "item.tmp".
            ZipFileName += QueueItemExtension;

            // Level 9 is the strongest deflate compression; level 0 applies no compression.
            int zipcompresssion = 0;
            if (Compresss)
            {
                zipcompresssion = 9;
            }

            Exception exceptionToThrow = null;
            // FileMode.Create overwrites an existing archive of the same name; a failure to open
            // it propagates at once, outside the cleanup below.
            using (FileStream fileStream = new FileStream(ZipFileName, FileMode.Create))
            {
                try
                {
                    using (ZipOutputStream ZipOutputStream = new ZipOutputStream(fileStream))
                    {
                        int AESKeySize = 0;
                        if (!string.IsNullOrEmpty(Password))
                        {
                            ZipOutputStream.Password = Password;
                            AESKeySize = AESKEYSIZE;
                        }

                        ZipOutputStream.SetLevel(zipcompresssion);

                        foreach (var fileName in FileNames)
                        {
                            string ErrorMessage;
                            // Each source must open with FileShare.None at that moment; a locked
                            // file aborts the whole archive with a ReplicatorException whose retry
                            // flag is AllowRetries.
                            bool FileIsLocked = isFileLocked(fileName.FilePath, out ErrorMessage);
                            if (FileIsLocked)
                            {
                                throw new Brabefen.Replicator.ReplicatorException(Brabefen.Replicator.Utilities.ResourceText.GetString("UNABLE_TO_ADD_FILE_TO_ZIP", fileName.FilePath, ErrorMessage), AllowRetries);
                            }
                            writeFileToStream(fileName.FilePath, AESKeySize, fileName.TargetName, ZipOutputStream);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is held until the file stream is disposed, so the half-written
                    // archive is closed before it is deleted.
                    exceptionToThrow = ex;
                }
            }

            if (exceptionToThrow != null)
            {
                // A failed archive does not stay on disk; the caught exception is rethrown after
                // the delete.
                File.Delete(ZipFileName);
                throw exceptionToThrow; 
            }
        }

        /// <summary>
        /// Reports true, with the IO error text, when the file cannot be opened exclusively for
        /// reading. FileNotFoundException is an IOException, so a missing file also counts as
        /// locked here. Other exception types, such as access denial, propagate.
        /// </summary>
        private static bool isFileLocked(string fileName, out string ErrorMessage)
        {
            ErrorMessage = null;
            FileInfo fileInfo = new FileInfo(fileName);
            try
            {
                using (fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException ex)
            {
                ErrorMessage = ex.Message;
                return true;
            }
        }
    }
}
