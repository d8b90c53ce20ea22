using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.DirectoryServices;

using BitsMgrInterop;
using Microsoft.SharePoint.Administration;


namespace Lorvevex.Replicator.Features
{
    public class WEBMaintenance
    {
        /// <summary>
        /// Bit flags for the metabase directory-browsing setting; they combine with bitwise OR.
        /// </summary>
        const Int32 MD_DIRBROW_SHOW_DATE = 0x00000002;
        const Int32 MD_DIRBROW_SHOW_TIME = 0x00000004;
        const Int32 MD_DIRBROW_SHOW_SIZE = 0x00000008;
        const Int32 MD_DIRBROW_SHOW_EXTENSION = 0x00000010;    // And file type alias too
        const Int32 MD_DIRBROW_LONG_DATE = 0x00000020;
        const Int32 MD_DIRBROW_LOADDEFAULT = 0x40000000;
        const UInt32 MD_DIRBROW_ENABLED = 0x80000000;

        // Access flags - mapped from http://msdn2.microsoft.com/En-US/library/86x4bkxc.aspx
        const Int32 MD_ACCESS_READ = 1;
        /// <summary>
        /// Bits of the AccessFlags metabase property. READ | SCRIPT gives 1 | 512 = 513, the value
        /// written for new virtual directories, applications and site roots.
        /// </summary>
        const Int32 MD_ACCESS_WRITE = 2;
        const Int32 MD_ACCESS_EXECUTE = 4;
        const Int32 MD_ACCESS_SOURCE = 16;
        const Int32 MD_ACCESS_SCRIPT = 512;
        const Int32 MD_ACCESS_NO_REMOTE_WRITE = 1024;
        const Int32 MD_ACCESS_NO_REMOTE_READ = 4096;
        const Int32 MD_ACCESS_NO_REMOTE_EXECUTE = 8192;

        /// <summary>
        /// The HRESULT for a COM class that is not registered. It is cast unchecked because
        /// 0x80040154 is above int.MaxValue and only fits as a negative int. It is compared with
        /// COMException.ErrorCode.
        /// </summary>
        const int CLASS_NOT_REGISTERED = unchecked((int)0x80040154);

        // http://msdn2.microsoft.com/En-US/library/ms525688.aspx
        [Flags]
        public enum AuthFlags
        {
            /// <summary>
            /// Single-bit values for the AuthFlags metabase property. EnabledBasicOnIIS tests, sets
            /// and clears them one at a time with masks.
            /// </summary>
            AuthAnonymous = 0x00000001,   // anonymous access
            AuthBasic = 0x00000002,   // basic authentication
            AuthNTLM = 0x00000004,   // NTLM
            AuthMD5 = 0x00000010,   // MD5 Digest
            AuthPassport = 0x00000040    // Passport
        }
        /// <summary>
        /// The ADSI schema class used to add and find plain web directories. EnabledBasicOnIIS
        /// compares it case-insensitively.
        /// </summary>
        internal const string IIsWebDirectory = "IIsWebDirectory";
        /// <summary>
        /// Written to AppFriendlyName when CreateWEBApplication has to add a new directory.
        /// </summary>
        private string AppName = "Lorvevex Replicator";
        public WEBMaintenance() { }
        /// <summary>
        /// Returns the directory in IIS where the supplied sourceWebSiteName is installed
        /// </summary>

        private int getDirectoryEntry(string server, string sourceWebSiteName, ref DirectoryEntry obDirEntry)
        {

            int siteNumber = 0;
            try
            {
                String iisPath = "IIS://" + server + "/W3SVC";
                DirectoryEntry dirEntry = new DirectoryEntry(iisPath);

                foreach (DirectoryEntry childDirEntry in dirEntry.Children)
                {
                    if (childDirEntry.SchemaClassName == "IIsWebServer")
                    {
                        // This indexes the first ServerComment value directly, so a site without
                        // one throws, and the catch below rethrows it.
                        if (childDirEntry.Properties["ServerComment"][0].ToString() == sourceWebSiteName)
                        {
                            siteNumber = Convert.ToInt32(childDirEntry.Name);
                        }
                    }
                }
                if (siteNumber > 0)
                {
                    string path = "/W3SVC/" + siteNumber + "/Root";
                    obDirEntry = new DirectoryEntry("IIS://" + server + path);
                }
                return siteNumber;
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        private void convertToWebDirectory(string parentPath, string name)
        {
            // entryExists is called with deletion off. It returns false when binding to the path
            // throws, so a new directory is added only when the path cannot be bound.
            if (!entryExists(parentPath + "/" + name, false))
            {
                //create if it doesnt already exist
                DirectoryEntry obDirEntry = null;
                try
                {
                    using (DirectoryEntry parentDir = new DirectoryEntry(parentPath))
                    {
                        // Adds the child with the IIsWebDirectory schema class and commits it at
                        // once, while the parent entry is still open.
                        obDirEntry = parentDir.Children.Add(name, IIsWebDirectory);

                        obDirEntry.CommitChanges();
                    }
                }
                finally
                {
                    if (obDirEntry != null)
                        obDirEntry.Dispose();
                }
            }
        }

        /// <summary>
        /// Deleted an IIS subdirectory
        /// </summary>
        public void DeleteWebDirectory(string server, string sourceWebSiteName, string iisSubPath)
        {
            try
            {
                DirectoryEntry obDirEntry = null;
                // If no site matches, obDirEntry stays null. Reading its Path then throws, the
                // catch below swallows the error, and the method returns without deleting
                // anything.
                getDirectoryEntry(server, sourceWebSiteName, ref obDirEntry);

                // delete the old directory
                using (DirectoryEntry oldAppDirEntry = new DirectoryEntry(obDirEntry.Path + iisSubPath))
                {
                    // Reading Guid forces the bind. A non-empty Guid means the entry exists, and
                    // only then is the whole subtree deleted.
                    if (oldAppDirEntry.Guid != Guid.Empty)
                    {
                        oldAppDirEntry.DeleteTree();
                    }
                }

            }
            catch
            {
                return;
            }

        }

        /// <summary>
        /// Returns false in only two cases: binding throws, or an entry of class IIsObject is
        /// deleted because deleteExhisting is true. Every other bound entry gives true, whatever
        /// its Guid.
        /// </summary>
        private bool entryExists(string path, bool deleteExhisting)
        {
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry(path))
                {
                    if (entry.Guid != Guid.Empty)
                    {
                        if (deleteExhisting)
                        {
                            // Only generic IIsObject entries are deleted and reported as missing,
                            // so the caller can recreate them as a proper class. Entries of other
                            // classes are kept.
                            if (entry.SchemaClassName.ToUpper() == "IISOBJECT")
                            {
                                entry.DeleteTree();
                                return false;
                            }
                        }
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public void EnabledBasicOnIIS(string server, string sourceWebSiteName, bool enable)
        {
            DirectoryEntry obDirEntry = null;
            try
            {
                // The W3SVC root is the fallback. If no site matches, the _layouts paths below are
                // built under it instead of under a site Root.
                DirectoryEntry obIIS = new DirectoryEntry("IIS://" + server + "/W3SVC");
                getDirectoryEntry(server, sourceWebSiteName, ref obIIS);
                string layoutPath = obIIS.Path + "/_layouts";
                string lorvevexPath = layoutPath + "/Lorvevex";
                string ReplicatorPath = lorvevexPath + "/Replicator";
                obDirEntry = new DirectoryEntry(ReplicatorPath);
                bool requiresConversion = false;
                try
                {
                    // Reading SchemaClassName binds the entry. A bind failure, such as a missing
                    // path, also lands in the catch and marks the path for conversion.
                    if (obDirEntry != null && obDirEntry.SchemaClassName.ToUpper() != IIsWebDirectory.ToUpper())
                        requiresConversion = true;
                }
                catch
                {
                    requiresConversion = true;
                }
                if (requiresConversion)
                {
                    // Parents are converted before children because the Replicator entry is added
                    // under the Lorvevex path. The entry is then reopened so that it binds to the
                    // newly created object.
                    convertToWebDirectory(layoutPath, "Lorvevex");
                    convertToWebDirectory(lorvevexPath, "Replicator");
                    obDirEntry = new DirectoryEntry(ReplicatorPath);
                }

                if (obDirEntry != null)
                {

                    // AuthFlags is read as an integer bit mask. Written values are stored as their
                    // decimal string.
                    Int32 val = Convert.ToInt32(obDirEntry.Properties["AuthFlags"].Value);
                    bool recommit = false;

                    // When Basic is clear and enable is true, the bit is set. When Basic is set
                    // and enable is false, XOR clears it; this is safe only because the else
                    // branch has already confirmed the bit is set.
                    if ((val & (int)AuthFlags.AuthBasic) != (int)AuthFlags.AuthBasic)
                    {
                        if (enable)
                        {
                            val |= (int)AuthFlags.AuthBasic;
                            obDirEntry.Properties["AuthFlags"].Value = val.ToString();
                            recommit = true;
                        }
                    }
                    else
                    {
                        if (!enable)
                        {
                            val ^= (int)AuthFlags.AuthBasic;
                            obDirEntry.Properties["AuthFlags"].Value = val.ToString();
                            recommit = true;
                        }
                    }
                    // Anonymous and NTLM are cleared whatever the value of enable. For example, a
                    // starting mask of 5 (Anonymous|NTLM) with enable true becomes 7, then 6, then
                    // 2, leaving Basic only.
                    if ((val & (int)AuthFlags.AuthAnonymous) == (int)AuthFlags.AuthAnonymous)
                    {
                        val ^= (int)AuthFlags.AuthAnonymous;
                        obDirEntry.Properties["AuthFlags"].Value = val.ToString();
                        recommit = true;
                    }

                    if ((val & (int)AuthFlags.AuthNTLM) == (int)AuthFlags.AuthNTLM)
                    {
                        val ^= (int)AuthFlags.AuthNTLM;
                        obDirEntry.Properties["AuthFlags"].Value = val.ToString();
                        recommit = true;
                    }

                    // Changes are committed only when some bit changed. Any error in the whole
                    // method is swallowed, and the entry is disposed in finally.
                    if (recommit && obDirEntry != null)
                        obDirEntry.CommitChanges();
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (obDirEntry != null)
                    obDirEntry.Dispose();
            }

        }

        /// <summary>
        /// Creates an IIS Virtual Directory
        /// </summary>
        public void CreateVirtualDirectory(string server, string sourceWebSiteName, string newVDName, string pathToRoot, string UserName, string Password)
        {
            // create the folder where the VD points to it it doesn't already exist
            if (!System.IO.Directory.Exists(pathToRoot))
            {
                // A folder-creation failure is rethrown as ReplicatorFeatureException, with the
                // path appended to the original message.
                try
                {
                    System.IO.Directory.CreateDirectory(pathToRoot);
                }
                catch (Exception ex)
                {
                    throw new ReplicatorFeatureException(ex.Message + " " + pathToRoot, false, true);
                }
            }

            // create the virtual directory
            String iisPath = "IIS://" + server + "/W3SVC";
            // Starts as the W3SVC root. getDirectoryEntry replaces it with the site Root, and
            // nothing after the physical folder is created unless a site matches.
            DirectoryEntry iisVirtualDir = new DirectoryEntry(iisPath);
            if (getDirectoryEntry(server, sourceWebSiteName, ref iisVirtualDir) > 0)
            {
                try
                {
                    // Find throws when no such child exists, and the empty catch below turns that
                    // into "nothing to delete". A virtual directory with the same name is removed
                    // so that Add does not collide with it.
                    DirectoryEntry deExisting = iisVirtualDir.Children.Find(newVDName, "IIsWebVirtualDir");
                    if (deExisting.Name.Length > 0)
                        deExisting.DeleteTree();
                }
                catch (Exception e)
                {
                }


                // The new virtual directory points at pathToRoot with read and script access (513)
                // and stores the supplied UNC credentials. The child is committed before its
                // parent.
                DirectoryEntry vd = iisVirtualDir.Children.Add(newVDName, "IIsWebVirtualDir");
                vd.Properties["Path"][0] = pathToRoot;
                vd.Properties["AccessFlags"][0] = MD_ACCESS_READ | MD_ACCESS_SCRIPT;
                vd.Properties["AppFriendlyName"][0] = newVDName;
                vd.Properties["UNCUserName"][0] = UserName;
                vd.Properties["UNCPassword"][0] = Password;
                vd.CommitChanges();
                iisVirtualDir.CommitChanges();

                //create a text file in the directory to perform test operations
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(pathToRoot + "\\vdtest.txt"))
                {
                    // Writes one fixed line to vdtest.txt in pathToRoot. CreateText overwrites any
                    // existing file.
                    sw.WriteLine("Fabrikam Replicator");
                }
            }
        }

        /// <summary>
        /// Creates an IIS Virtual Directory enabled for BITS uploads
        /// </summary>
        public void CreateBITSUploadDirectory(string server, string sourceWebSiteName, string newVDName, string pathToRoot, string UserName, string Password)
        {
            // Steps run in order: recreate the virtual directory, enable BITS uploads on it, allow
            // overwrites, create the application, remove one ASP.NET script map. Errors are
            // printed to the console and never thrown. A COMException of CLASS_NOT_REGISTERED
            // reports that the BITS server extension is missing.
            try
            {
                int siteNumber = 0;
                DirectoryEntry objWebVDir = null;
                String iisPath = "IIS://" + server + "/W3SVC";

                DirectoryEntry iisRoot = new DirectoryEntry(iisPath);
                // A second lookup, separate from the one inside CreateVirtualDirectory. It
                // supplies the site number for the BITS path and turns iisRoot into the site Root
                // entry.
                siteNumber = getDirectoryEntry(server, sourceWebSiteName, ref iisRoot);

                // Any exception from this call, including the folder-creation one, is caught by
                // the handlers at the end of this method.
                CreateVirtualDirectory(server, sourceWebSiteName, newVDName, pathToRoot, UserName, Password);

                if (siteNumber > 0)
                {
                    string nextpath = "IIS://" + server + "/W3SVC/" + siteNumber + "/Root";
                    IBITSExtensionSetup bitsSetup =
                        ((IBITSExtensionSetupFactory)new BITSExtensionSetupFactoryClass()).GetObject(nextpath + "/" + newVDName);
                    bitsSetup.EnableBITSUploads();



                    // iisRoot is already the site Root here, so the directory just created is one
                    // of its direct children.
                    objWebVDir = iisRoot.Children.Find(newVDName, "IIsWebVirtualDir");
                    objWebVDir.Properties["BITSAllowOverwrites"][0] = 1;
                    // AppCreate2 is invoked with argument 0, and the settings are committed before
                    // the script maps are changed.
                    objWebVDir.Invoke("AppCreate2", 0);//only really need to do this if we are overwriting the files - otherwise the existing directory settings for the app 
                    //would be deleted -  2 means create isolated
                    objWebVDir.CommitChanges();//commit as soon as these settings are created
                    ////we should only really need to remove the postback map for asp.net - and not enable all maps - however we were gettnig 404 errors after removing the aspx post back - could be related to sharepoint


                    PropertyValueCollection pvc = null;
                    pvc = objWebVDir.Properties["ScriptMaps"];
                    foreach (object scriptMap in pvc)
                    {
                        // IndexOf must be greater than 0, so a match has to start after the first
                        // character. The first matching map is removed and the whole list is
                        // written back.
                        if (scriptMap.ToString().IndexOf("aspnet_isapi.dll, 0, ALL") > 0)
                        {
                            pvc.Remove(scriptMap);
                            objWebVDir.Properties["ScriptMaps"].Value = pvc.Value;
                            objWebVDir.CommitChanges();
                            // The break ends the loop right after the collection is modified, so
                            // enumeration does not continue over the changed collection.
                            break;
                        }
                    }
                }
   
            }
            catch (COMException comEx)
            {
                // Separates a missing BITS server extension from other COM failures. In every case
                // the message is printed in red, the console colour is set back to white, and
                // nothing is rethrown.
                if (comEx.ErrorCode == CLASS_NOT_REGISTERED)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine(string.Format("Background Intelligent Transfer Service (BITS) IIS Server Extension is not installed, please install it if you are using the firewall mode and rerun the command. Details '{0}'.", comEx.Message));
                    Console.ForegroundColor = ConsoleColor.White;
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine(string.Format("Import Replicator Data Folder has not been configured on this system. Details '{0}'.", comEx.Message));
                    Console.ForegroundColor = ConsoleColor.White;
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(string.Format("Import Replicator Data Folder has not been configured on this system. Details '{0}'.", ex.Message));
                Console.ForegroundColor = ConsoleColor.White;
            }
        }

        /// <summary>
        /// Determines if the Virtual directory entry already exists and returns a boolean
        /// </summary>
        public bool VirtualDirectoryExists(string server, string sourceWebSiteName, string VDName, string Path)
        {
            // The Path argument takes no part in the check. The result depends only on the site
            // and the virtual directory name.
            bool retVal = false;

            try
            {
                String iisPath = "IIS://" + server + "/W3SVC";
                DirectoryEntry iisVirtualDir = new DirectoryEntry(iisPath);
                getDirectoryEntry(server, sourceWebSiteName, ref iisVirtualDir);

                try
                {
                    // Find throws when the name is absent, and the empty catch leaves the result
                    // false. A failed site lookup is also swallowed, giving false.
                    retVal = DirectoryEntry.Exists(iisVirtualDir.Children.Find(VDName, "IISWebVirtualDir").Path);
                }
                catch
                {
                }
            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// Deletes an IIS Virtual Directory
        /// </summary>
        public void DeleteVirtualDirectory(string server, string sourceWebSiteName, string VDNameToDelete)
        {
            try
            {
                String iisPath = "IIS://" + server + "/W3SVC";
                DirectoryEntry iisVirtualDir = new DirectoryEntry(iisPath);
                getDirectoryEntry(server, sourceWebSiteName, ref iisVirtualDir);

                try
                {
                    // A missing name makes Find throw, which the inner catch ignores. Only
                    // failures outside it, such as the site lookup, reach the outer rethrow.
                    DirectoryEntry deExisting = iisVirtualDir.Children.Find(VDNameToDelete, "IISWebVirtualDir");
                    if (DirectoryEntry.Exists(deExisting.Path))
                    {
                        deExisting.DeleteTree();
                    }
                }
                catch (Exception e) { }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void deleteVirtualDirectory(DirectoryEntries myEntries, DirectoryEntry directoryEntryToDelete)
        {
            try
            {
                // Removes the entry from the given children collection and rethrows any failure to
                // the caller.
                myEntries.Remove(directoryEntryToDelete);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void DeleteWEBApplication(SPVirtualServer SPvs, string newWEBAppName)
        {
            try
            {
                // The site is assumed to be on the local machine and is identified by the
                // SharePoint virtual server's Description, which is matched against IIS
                // ServerComment.
                string server = System.Environment.MachineName;
                string sourceWebSiteName = SPvs.Description;
                DeleteWEBApplication(server, sourceWebSiteName, newWEBAppName);
            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void DeleteWEBApplication(string Server, string SourceWebSiteName, string WEBAppNameToDelete)
        {
            try
            {
                string iisPath = "IIS://" + Server + "/W3SVC";
                DirectoryEntry podDir = new DirectoryEntry(iisPath);
                getDirectoryEntry(Server, SourceWebSiteName, ref podDir);

                try
                {
                    // Find throws when the application directory is absent. That case is printed
                    // to the console and not rethrown.
                    DirectoryEntry pod = podDir.Children.Find(WEBAppNameToDelete, IIsWebDirectory);
                    try
                    {
                        // Removal from the parent and AppDelete each sit in their own try, so a
                        // failure in one does not stop the other from being attempted.
                        podDir.Children.Remove(pod);
                        podDir.CommitChanges();
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        pod.Invoke("AppDelete", new object[0]);
                        pod.CommitChanges();
                        podDir.CommitChanges();
                    }
                    catch (Exception ex)
                    {
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Only failures in the site lookup or in building the entries reach here. They are
                // printed and then rethrown.
                Console.WriteLine(ex.Message);
                throw ex;
            }
        }

        public bool VirtualDirectoryExists(string Server, string SourceWebSiteName, string newWEBAppName)
        {
            string iisPath = "IIS://" + Server + "/W3SVC";
            DirectoryEntry podDir = new DirectoryEntry(iisPath);
            // Lookup exceptions are not caught here and propagate to the caller. With no matching
            // site the number is 0, giving a path under W3SVC/0.
            int sitenumber = getDirectoryEntry(Server, SourceWebSiteName, ref podDir);
            string fulliispath = "IIS://" + Server + "/W3SVC/" + sitenumber + "/Root/" + newWEBAppName;
            try
            {
                return (DirectoryEntry.Exists(fulliispath));
            }
            catch
            {
                return false;
            }
        }

        public void CreateWEBApplication(SPVirtualServer SPvs, string newWEBAppName)
        {
            try
            {
                // Same local-machine and Description-to-ServerComment mapping as
                // DeleteWEBApplication.
                string server = System.Environment.MachineName;
                string sourceWebSiteName = SPvs.Description;
                CreateWEBApplication(server, sourceWebSiteName, newWEBAppName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void CreateWEBApplication(string Server, string SourceWebSiteName, string newWEBAppName)
        {
            try
            {
                bool newAppRequired = true;
                string iisPath = "IIS://" + Server + "/W3SVC";
                DirectoryEntry podDir = new DirectoryEntry(iisPath);
                getDirectoryEntry(Server, SourceWebSiteName, ref podDir);
                DirectoryEntry pod = null;


                try
                {
                    // A successful Find reuses the existing directory and keeps its current
                    // properties. Only a failed Find leads to adding a new one.
                    pod = podDir.Children.Find(newWEBAppName, IIsWebDirectory);
                    newAppRequired = false;
                }
                catch
                {
                    newAppRequired = true;
                }

                if (newAppRequired)
                {
                    //we have to refresh the cache else the new entry will not be picked up and you will recceive 
                    //Exception from HRESULT: 0x80005000 (E_ADS_ALREADY_EXISTS)
                    podDir.RefreshCache();
                    pod = podDir.Children.Add(newWEBAppName, IIsWebDirectory);
                    // The new entry is committed before its properties are set. Those values are
                    // saved by the commit that follows AppCreate2.
                    pod.CommitChanges();
                    pod.Properties["AppFriendlyName"].Value = AppName;
                    //http://msdn2.microsoft.com/en-us/library/ms525688.aspx
                    pod.Properties["AuthFlags"].Value = AuthFlags.AuthNTLM;
                    pod.Properties["DefaultDoc"].Value = "default.aspx";
                    pod.Properties["AccessFlags"].Value = MD_ACCESS_READ | MD_ACCESS_SCRIPT;
                }


                // Runs for both new and existing directories, and is followed by commits of the
                // entry and its parent before both are closed.
                pod.Invoke("AppCreate2", 0);//only really need to do this if we are overwriting the files - otherwise the existing directory settings for the app would be deleted -  2 means create isolated
                pod.CommitChanges();
                podDir.CommitChanges();

                //dispose
                pod.Close();
                podDir.Close();


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int CreateWebSite(string server, string port, string webSiteName, string pathToRoot)
        {
            String iisPath = "IIS://" + server + "/W3SVC";
            DirectoryEntry iisWebSite = new DirectoryEntry(iisPath);
            int iWebSiteIndex = 0;

            try
            {
                int maxIndex = 0;
                // The next site number is one more than the highest numeric site name. Existing
                // sites 1 and 3 give 4; with no sites the index stays 0. A non-numeric name makes
                // Convert throw, and the exception is rethrown.
                foreach (DirectoryEntry child in iisWebSite.Children)
                {
                    if (child.SchemaClassName == "IIsWebServer")
                    {
                        int number = Convert.ToInt32(child.Name);
                        if (number >= maxIndex)
                        {
                            maxIndex = number + 1;
                        }
                    }
                }

                iWebSiteIndex = maxIndex;

                // The site is created through the ADSI Create method and filled with Put calls.
                // SetInfo saves it before its Root child is added.
                DirectoryEntry objWebSite = (DirectoryEntry)iisWebSite.Invoke("Create", "IIsWebServer", iWebSiteIndex);
                objWebSite.Invoke("Put", "ServerComment", webSiteName);
                objWebSite.Invoke("Put", "KeyType", "IIsWebServer");
                // The ":port:" binding has an empty IP address and host header. The secure binding
                // is fixed at port 443.
                objWebSite.Invoke("Put", "ServerBindings", ":" + port + ":");
                objWebSite.Invoke("Put", "ServerState", 2);
                objWebSite.Invoke("Put", "FrontPageWeb", 1);
                objWebSite.Invoke("Put", "DefaultDoc", "Default.aspx");
                objWebSite.Invoke("Put", "SecureBindings", ":443:");
                objWebSite.Invoke("Put", "ServerAutoStart", 1);
                objWebSite.Invoke("Put", "ServerSize", 1);
                objWebSite.Invoke("SetInfo", new object[0]);


                // Create a VDir
                DirectoryEntry vDir = objWebSite.Children.Add("Root", "IISWebVirtualDir");
                vDir.Properties["AppIsolated"][0] = 2;
                vDir.Properties["Path"][0] = pathToRoot;
                vDir.Properties["AccessFlags"][0] = MD_ACCESS_READ | MD_ACCESS_SCRIPT;
                vDir.Properties["FrontPageWeb"][0] = 1;
                vDir.Properties["AppRoot"][0] = "LM/W3SVC/" + iWebSiteIndex + "/Root";
                vDir.Properties["AppFriendlyName"][0] = "Root";
                vDir.CommitChanges();
                objWebSite.CommitChanges();
                // Returns the new site's number, which forms the W3SVC/{number} part of its
                // metabase paths.
                return iWebSiteIndex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
