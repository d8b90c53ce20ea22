/*
 * Collects files as pairs of source path and entry name, then writes them into one zip archive
 * named by ZIPFILENAME using SharpZipLib. The constructor reads an install location from HKLM and,
 * when one is found, queues two service config files from whichever version subfolder exists.
 * AddFile queues more files, and ExecuteWrite writes only what was queued before it is called,
 * creating or overwriting the archive in the given directory. A file that throws an IOException is
 * reported on the console and left out.
 */
using System;
using System.Collections.Generic;
using Lorvevex.Replicator;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using Microsoft.Win32;

namespace Lorvevex.SynfoStats
{
    class ZipWriter
    {
        const string ZIPFILENAME = "BrabefenReplicatorStats.zip";

        /// <summary>
        /// Holds a file's path on disk and the name it takes inside the archive.
        /// </summary>
        private class ZipList
        {
            private string _location;
            private string _fileName;

            public ZipList(string location, string fileName)
            {
                _location = location;
                _fileName = fileName;
            }

            public string Location
            {
                get { return _location; }
            }

            public string FileName
            {
                get { return _fileName; }
            }
        }

        private List<ZipList> filesToZip;

        public ZipWriter()
        {
            string registryKey = @"SOFTWARE\Lorvevex\Replicator";
            string IPath = "";
            try
            {
                // A missing key or value throws on the null result, the empty catch swallows it,
                // and IPath stays "", so no config files are queued.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);
                IPath = key.GetValue("InstallLocation").ToString();
            }
            catch
            {}

            this.filesToZip = new List<ZipList>();

            
            if (!IPath.Equals(""))
            {
                // Folder names are appended with no separator, e.g. "C:\App\" + "WSS30"; WSS30 is
                // tried first, and if none of the three exists, the files are looked for directly
                // under the install location.
                if (Directory.Exists(IPath + "WSS30"))
                {
                    IPath += "WSS30";
                }
                else if (Directory.Exists(IPath + "WSS20"))
                {
                    IPath += "WSS20";
                }
                else if (Directory.Exists(IPath + "WSS40"))
                {
                    IPath += "WSS40";
                }


                string fileName = "Lorvevex.Replicator.Service.exe.config";
                // The entry name is the bare file name, so the archive has no folders.
                ZipList zl = new ZipList(IPath + "\\" + fileName, fileName);
                filesToZip.Add(zl);
                fileName = "Lorvevex.Replicator.TransportService.exe.config";
                zl = new ZipList(IPath + "\\" + fileName, fileName);
                filesToZip.Add(zl);
            }
        }

        /// <summary>
        /// Neither existence nor duplicates are checked; a missing file only shows up as an error
        /// during ExecuteWrite.
        /// </summary>
        public void AddFile(string location, string fileName)
        {
            ZipList zl = new ZipList(location, fileName);
            filesToZip.Add(zl);
        }

        public void ExecuteWrite(string directory)
        {
            // directory is joined to the file name directly, so it needs a trailing separator;
            // FileMode.Create replaces any existing archive.
            using (FileStream zipFS = new FileStream(directory + ZIPFILENAME, FileMode.Create))
            {
                using (ZipOutputStream zipOutputStream = new ZipOutputStream(zipFS))
                {
                    foreach (ZipList z in filesToZip)
                    {
                        this.WriteToZip(z.Location, z.FileName, zipFS, zipOutputStream);
                    }
                }
            }

            // Printed once the streams close, even if some files were skipped.
            Console.WriteLine(directory + ZIPFILENAME + " successfully created.");
        }

        public void WriteToZip(string location, string fileName, FileStream zipFS, ZipOutputStream zipOutputStream)
        {
            ZipEntry entry;
            string errMsg;
            try
            {
                entry = new ZipEntry(fileName);

                using (FileStream streamReader = new System.IO.FileStream(location, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {

                    // The entry size is set from the source length before PutNextEntry writes the
                    // entry header.
                    entry.Size = streamReader.Length;

                    zipOutputStream.PutNextEntry(entry);

                    streamReader.Position = 0;

                    // Buffer to read file in to
                    using (streamReader)
                    {
                        // With a 500,000-byte buffer, a 1,200,000-byte file is copied in reads of
                        // 500,000, 500,000 and 200,000 bytes, and a read of 0 ends the loop.
                        byte[] buffer = new byte[500000];

                        // Loop till entire file is read into zip archive. 'len' returns number of bytes actually written to the buffer
                        for (int len = streamReader.Read(buffer, 0, buffer.Length); len > 0; len = streamReader.Read(buffer, 0, buffer.Length))
                        {
                            zipOutputStream.Write(buffer, 0, len);
                        }
                    }
                }
            }

            catch (System.IO.IOException e)
            {
                // Only IOException is caught here; any other exception propagates out through
                // ExecuteWrite.
                errMsg = "Unable to add " + fileName + " to zip file. ERROR:" + e.ToString() + ".";
                Console.WriteLine(Environment.NewLine + errMsg + Environment.NewLine);
            }
        }
    }
}
