/*
 * Creates, configures and removes IIS web sites, virtual directories and web applications through
 * the ADSI IIS provider in System.DirectoryServices. Most operations first locate a site with
 * getDirectoryEntry, which matches each site's ServerComment against a description, returns the
 * site's numeric ID and repoints the caller's DirectoryEntry at that site's Root; the work then
 * happens on the Root's children. Overloads that take a PublishServer or SPVirtualServer use the
 * local machine name and the object's Description, then delegate to the string overloads.
 * CreateBITSUploadDirectory builds the virtual directory through CreateVirtualDirectory and then
 * enables BITS uploads on it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lorvevex.Replicator.Utilities
{
    public class WEBMaintenance
    {
        #region Constants

        /*Constants for WEB Site creation: Taken from adsiprop.h*/
        private const int MD_AUTH_ANONYMOUS = 0x00000001;
        /// <summary>
        /// Authentication flags are bits combined with bitwise OR into the AuthFlags property.
        /// </summary>
        private const int MD_AUTH_BASIC = 0x00000002;
        private const int MD_AUTH_NT = 0x00000004;
        // bits to indicate directory listing enabled for one mode
        private const int MD_DIRBROW_SHOW_DATE = 0x00000002;
        private const int MD_DIRBROW_SHOW_TIME = 0x00000004;
        private const int MD_DIRBROW_SHOW_SIZE = 0x00000008;
        private const int MD_DIRBROW_SHOW_EXTENSION = 0x00000010;
        private const int MD_DIRBROW_LONG_DATE = 0x00000020;


        private const int MD_DIRBROW_LOADDEFAULT = 0x40000000;

        /// <summary>
        /// Declared uint because 0x80000000 has the high bit set and exceeds int.MaxValue.
        /// </summary>
        private const uint MD_DIRBROW_ENABLED = 0x80000000;


        /// <summary>
        /// Access flags combine by OR; the value 513 used below equals 0x201, MD_ACCESS_SCRIPT
        /// (0x200) plus MD_ACCESS_READ (0x1).
        /// </summary>
        private const int MD_ACCESS_READ = 0x00000001;
        private const int MD_ACCESS_WRITE = 0x00000002;
        private const int MD_ACCESS_EXECUTE = 0x00000004;
        private const int MD_ACCESS_SOURCE = 0x00000010;
        private const int MD_ACCESS_SCRIPT = 0x00000200;
        private const int MD_ACCESS_NO_REMOTE_WRITE = 0x00000400;
        private const int MD_ACCESS_NO_REMOTE_READ = 0x00001000;
        private const int MD_ACCESS_NO_REMOTE_EXECUTE = 0x00002000;

        #endregion

        /// <summary>
        /// Friendly name given to every web application that CreateWEBApplication creates.
        /// </summary>
        string AppName = "Lorvevex Replicator";
        public WEBMaintenance()
        {
        }

        private int getDirectoryEntry(string server, string sourceWebSiteName, ref System.DirectoryServices.DirectoryEntry obDirEntry)
        {
            int iRet = 0;
            try
            {
                

                System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry("IIS://" + server + "/W3SVC");
                
                foreach (System.DirectoryServices.DirectoryEntry d1 in de.Children)
                {
                    if (d1.SchemaClassName == "IIsWebServer")
                    {
                        // A site with no ServerComment value makes indexing [0] throw, which ends
                        // the whole search through the rethrow below.
                        string comment = d1.Properties["ServerComment"][0].ToString();
                        if (comment == sourceWebSiteName)
                        {
                            // Site entries carry numeric names; a non-numeric name makes
                            // Convert.ToInt32 throw.
                            int name = Convert.ToInt32(d1.Name);
                            iRet = name;
                        }
                    }
                }

                if (iRet > 0)
                {
                    string dir = "/W3SVC/" + iRet + "/Root";
                    obDirEntry = new System.DirectoryServices.DirectoryEntry("IIS://" + server + dir);
                }
                return iRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Recreates the virtual directory from scratch; if the site is not found nothing is
        /// created and an exception is thrown.
        /// </summary>
        public void CreateVirtualDirectory(string server, string sourceWebSiteName, string newVDName, string pathToRoot, string UserName, string Password)
        {   
             try
            {
                Int32 sourceWEBSiteID= 0;
                // Starts at W3SVC and is replaced by the site's Root when the site is found, so
                // the children used below are the Root's children.
                System.DirectoryServices.DirectoryEntry dir = new System.DirectoryServices.DirectoryEntry("IIS://" + server + "/W3SVC");
                sourceWEBSiteID = getDirectoryEntry(server, sourceWebSiteName, ref dir);

                if (sourceWEBSiteID > 0)
                {
                    System.DirectoryServices.DirectoryEntries tmp = null;
                    tmp = dir.Children;
                    System.DirectoryServices.DirectoryEntry childDir;

                    try
                    {
                       // Find throws when no child with that name and class exists; the empty
                       // catch treats that as nothing to delete, and it also swallows any failure
                       // of DeleteTree.
                       System.DirectoryServices.DirectoryEntry testExistDir = dir.Children.Find(newVDName, "IIsWebVirtualDir");
                       
                       if (testExistDir.Name.Length > 0)
                       {
                           //Virtual directory already exists, delete it and create it again


                           testExistDir.DeleteTree();
                       }
                    }
                    catch (Exception ex)
                    {
                        //Does not exists
                    }

                    childDir = dir.Children.Add(newVDName, "IIsWebVirtualDir");
                    
                    // Properties are set by index [0] on the new entry and only written to the
                    // metabase by CommitChanges below.
                    childDir.Properties["Path"][0] = pathToRoot;

                    // 513 grants read and script access (MD_ACCESS_READ | MD_ACCESS_SCRIPT).
                    childDir.Properties["AccessFlags"][0] = 513;

                    childDir.Properties["AppFriendlyName"][0] = newVDName;


                    // The supplied credentials are stored on the directory unchanged, together
                    // with the Path above.
                    childDir.Properties["UNCUserName"][0] = UserName;
                    childDir.Properties["UNCPassword"][0] = Password;

                    // The child is committed before its parent, so the new directory exists before
                    // the Root's changes are saved.
                    childDir.CommitChanges();
                    dir.CommitChanges();
    
                }
                // When no site matches, nothing is created and this exception reaches the catch
                // below, which rethrows it, so callers see the failure.
                if (sourceWEBSiteID <= 0)
                {
                    throw new Exception(ResourceText.GetString("CANT_FIND_WEB_SITE", sourceWebSiteName));
                }
                Console.WriteLine(ResourceText.GetString("VIRTUAL_DIR_CREATED_ON_WEBSITE_ON_SERV_AT_LOC", new object[] { newVDName,sourceWebSiteName,server,pathToRoot  }));

            }
            catch (Exception ex)
            {
                string msg = ResourceText.GetString("CREATE_VIRTUAL_DIR_ERR_TO_CONSOLE", new object[] { ex.Message  });

                // Every failure, including a missing site, propagates to the caller.
                throw ex;
            }

        }

        /// <summary>
        /// Targets the local machine and uses the PublishServer's Description as the site name to
        /// match.
        /// </summary>
        public void CreateBITSUploadDirectory(Lorvevex.Replicator.PublishServer PublishServer, string newVDName, string pathToRoot, string UserName, string Password)
        {
            string server = System.Environment.MachineName;
            string sourceWebSiteName = PublishServer.Description;

            try
            {
                this.CreateBITSUploadDirectory(server, sourceWebSiteName, newVDName, pathToRoot, UserName, Password);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Any exception in this method is written to standard error and not rethrown, so callers
        /// cannot tell a failed setup from a successful one.
        /// </summary>
        public void CreateBITSUploadDirectory(string server, string sourceWebSiteName, string newVDName, string pathToRoot, string UserName, string Password)
        {
            try
            {
                Int32 sourceWEBSiteID = 0;
                System.DirectoryServices.DirectoryEntry childDir = null;
                System.DirectoryServices.DirectoryEntry dir = new System.DirectoryServices.DirectoryEntry("IIS://" + server + "/W3SVC");
                sourceWEBSiteID = getDirectoryEntry(server, sourceWebSiteName, ref dir);
                // CreateVirtualDirectory does its own site lookup and deletes then recreates the
                // directory; it must run before the BITS steps, which address that new directory.
                this.CreateVirtualDirectory(server, sourceWebSiteName, newVDName, pathToRoot, UserName, Password);

                if (sourceWEBSiteID > 0)
                {
                    string _path = "IIS://" + server + "/W3SVC/" + sourceWEBSiteID + "/Root";

                    BitsMgrInterop.BITSExtensionSetupFactory bitsFactory = new BitsMgrInterop.BITSExtensionSetupFactoryClass();
                    BitsMgrInterop.IBITSExtensionSetup bitsObj = null;

                    bitsObj = bitsFactory.GetObject(_path + "/" + newVDName);
                    bitsObj.EnableBITSUploads();
 
                    // dir was repointed to the site's Root by the lookup above, so Find locates
                    // the new virtual directory among its children.
                    childDir = dir.Children.Find(newVDName, "IIsWebVirtualDir");
                    childDir.Properties["BITSAllowOverwrites"][0] = 1;

                    // Runs on the directory after BITS uploads are enabled and before the commit
                    // that saves BITSAllowOverwrites.
                    childDir.Invoke("AppCreate2", new object[] {0});
                    childDir.CommitChanges();

                    System.DirectoryServices.PropertyValueCollection coll = null;

                    // Removes the first script map whose text contains "aspnet_isapi.dll, 0, ALL"
                    // at any position after the start; a match at position 0 is not counted.
                    coll = childDir.Properties["ScriptMaps"];

                    foreach (object o1 in coll)
                    {
                        string vstring = o1.ToString();

                        if (vstring.IndexOf("aspnet_isapi.dll, 0, ALL") > 0)
                        {
                            coll.Remove(o1);
                            childDir.Properties["ScriptMaps"].Value = coll.Value;
                            childDir.CommitChanges();
                            // The loop stops right after the collection is changed and committed,
                            // so only the first matching entry is removed.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ResourceText.GetString("IMPORT_PATH_ERROR_ON_CREATION") + " Details: '" + ex.Message + "'");
            }
        }
        /// <summary>
        /// Targets the local machine and uses the PublishServer's Description; every failure from
        /// the string overload is rethrown.
        /// </summary>
        public void CreateVirtualDirectory(Lorvevex.Replicator.PublishServer PublishServer, string newVDName, string pathToRoot, string UserName, string Password)
        {
            string server = System.Environment.MachineName;
            string sourceWebSiteName = PublishServer.Description;

            try
            {
                this.CreateVirtualDirectory(server, sourceWebSiteName, newVDName, pathToRoot, UserName, Password);
            }
            catch(Exception ex)
            {
                throw ex;
            }
             
        }


        ///<summary>
        ///This function will delete the created virtual directory.
        ///<param name="PublishServer">Specify the Publish Server</param>
        ///<param name="VDNameToDelete">virtual directory name to delete.</param>
        ///</summary>
        public void DeleteVirtualDirectory(Lorvevex.Replicator.PublishServer PublishServer, string VDNameToDelete)
        {
            try
            {
                // Takes the local machine name and the PublishServer's Description as the site to
                // search.
                string Server = System.Environment.MachineName;
                string SourceWebSiteName = PublishServer.Description;

                this.DeleteVirtualDirectory(Server, SourceWebSiteName, VDNameToDelete);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// The site ID is not checked: when no site matches, dir still points at W3SVC and Find
        /// searches that level instead.
        /// </summary>
        public void DeleteVirtualDirectory(string server, string sourceWebSiteName, string VDNameToDelete)
        {   /*IIS://localhost/W3SVC/1/Root/WebServiceApp*/

            try
            {
                Int32 sourceWEBSiteID = 0;
                System.DirectoryServices.DirectoryEntry dir = new System.DirectoryServices.DirectoryEntry("IIS://" + server + "/W3SVC");
                sourceWEBSiteID = getDirectoryEntry(server, sourceWebSiteName, ref dir);

                try
                {
                    System.DirectoryServices.DirectoryEntry testExistDir = dir.Children.Find(VDNameToDelete, "IISWebVirtualDir");

                    // Any failure here, including a directory that is not found, is swallowed
                    // silently, and then the success message below is skipped too.
                    if (System.DirectoryServices.DirectoryEntry.Exists(testExistDir.Path))
                    {
                        testExistDir.DeleteTree();
                    }
                    Console.WriteLine(ResourceText.GetString("VIRTUAL_DIR_DELETED_FROM_WEBSITE_ON_SERV", new object[] { VDNameToDelete,sourceWebSiteName ,server }));
                }
                catch (Exception ex)
                {
                    //Dont do anything...
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes the entry from the given child collection; errors propagate to the caller.
        /// </summary>
        private void deleteVirtualDirectory(System.DirectoryServices.DirectoryEntries myEntries, System.DirectoryServices.DirectoryEntry directoryEntryToDelete)
        {

            try
            {
                myEntries.Remove(directoryEntryToDelete);
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }
        /// <summary>
        /// Uses the SharePoint virtual server's Description as the IIS site name on the local
        /// machine.
        /// </summary>
        public void DeleteWEBApplication(Microsoft.SharePoint.Administration.SPVirtualServer SPvs, string newWEBAppName)
        {
            try
            {
                string server = System.Environment.MachineName;
                string sourceWebSiteName = SPvs.Description;

                this.DeleteWEBApplication(server, sourceWebSiteName, newWEBAppName);
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }
        /// <summary>
        /// A web application that is not found is reported on the console and the method returns
        /// normally; only failures outside the inner block are printed and rethrown.
        /// </summary>
        public void DeleteWEBApplication(string Server, string SourceWebSiteName, string WEBAppNameToDelete)
        {

            try
            {
                Int32 sourceWEBSiteID = 0;
                System.DirectoryServices.DirectoryEntry dir = new System.DirectoryServices.DirectoryEntry("IIS://" + Server + "/W3SVC");
                sourceWEBSiteID = getDirectoryEntry(Server, SourceWebSiteName, ref dir);

                try
                {
                    System.DirectoryServices.DirectoryEntry testExistDir = dir.Children.Find(WEBAppNameToDelete, "IIsWebDirectory");

                    // Removal and AppDelete each have their own empty catch, so a failure in one
                    // does not prevent the other; removal runs first on the same entry object.
                    try
                    {
                        dir.Children.Remove(testExistDir);
                        dir.CommitChanges();
                    }
                    catch (Exception ex)
                    {
                        //Dont do anything...
                    }

                    try
                    {
                        testExistDir.Invoke("AppDelete", new object[] { });
                        testExistDir.CommitChanges();
                        dir.CommitChanges();

                    }
                    catch (Exception ex)
                    {
                        //Dont do anything...
                    }
                    Console.WriteLine(ResourceText.GetString("WEB_APP_DELETED_ON_SERV", new object[] { WEBAppNameToDelete, SourceWebSiteName, Server }));
                }
                catch (Exception ex)
                {
                    // Reached when Find throws, which is how a missing application is detected.
                    Console.WriteLine(ResourceText.GetString("WEB_APP_DOESNT_EXISTS", new object[] { WEBAppNameToDelete }));
                    //Dont do anything...
                    Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                throw ex;
            }

        }
        public bool VirtualDirectoryExists(Lorvevex.Replicator.PublishServer PublishServer, string newWEBAppName)
        {
            return this.VirtualDirectoryExists(System.Environment.MachineName, PublishServer.Description, newWEBAppName);

        }
        /// <summary>
        /// Exceptions from the site lookup are not caught here and propagate; only a failure of
        /// Exists itself yields false.
        /// </summary>
        public bool VirtualDirectoryExists(string Server, string SourceWebSiteName, string newWEBAppName)
        {

            Int32 sourceWEBSiteID = 0;
            System.DirectoryServices.DirectoryEntry dir = new System.DirectoryServices.DirectoryEntry("IIS://" + Server + "/W3SVC");
            sourceWEBSiteID = getDirectoryEntry(Server, SourceWebSiteName, ref dir);
                    

            string de  = "IIS://" + Server + "/W3SVC/" + sourceWEBSiteID + "/Root/" + newWEBAppName;
            try
            {
                return System.DirectoryServices.DirectoryEntry.Exists(de);
            }
            catch
            {
                return false;
            }

        }
        public void CreateWEBApplication(Microsoft.SharePoint.Administration.SPVirtualServer SPvs, string newWEBAppName)
        {
            try
            {
                string server = System.Environment.MachineName;
                string sourceWebSiteName = SPvs.Description;

                this.CreateWEBApplication(server, sourceWebSiteName, newWEBAppName);
            }
            catch (Exception ex)
            {
                throw ex;
             }

             
        }

        /// <summary>
        /// An existing IIsWebDirectory is reused without its properties being reset, but AppCreate2
        /// and the commits below run in both cases, so the method also works on a directory that
        /// already exists.
        /// </summary>
        public void CreateWEBApplication(string Server, string SourceWebSiteName, string newWEBAppName)
        {

                try
                {
                    bool APP_NeedsToBeCreated = true;

                    Int32 sourceWEBSiteID = 0;
                    System.DirectoryServices.DirectoryEntry dir = new System.DirectoryServices.DirectoryEntry("IIS://" + Server + "/W3SVC");
                    sourceWEBSiteID = getDirectoryEntry(Server, SourceWebSiteName, ref dir);
                    

                    System.DirectoryServices.DirectoryEntry testExistDir = null;
                    try
                    {
                        // A successful Find means the directory exists; Find throws when it is
                        // absent, and the catch selects creation.
                        testExistDir = dir.Children.Find(newWEBAppName, "IIsWebDirectory");
                        APP_NeedsToBeCreated = false;
                        
                    }
                    catch
                    {
                        APP_NeedsToBeCreated = true;
                    }
                    if (APP_NeedsToBeCreated)
                    {
                        dir.RefreshCache();
                        testExistDir = dir.Children.Add(newWEBAppName, "IIsWebDirectory");
                        // This first commit creates the entry; the properties set next are saved
                        // by the later commit.
                        testExistDir.CommitChanges();

                        testExistDir.Properties["AppFriendlyName"].Value = AppName;
                        // Only the NT bit is set, so anonymous and basic authentication are not
                        // enabled on this directory.
                        testExistDir.Properties["AuthFlags"].Value = MD_AUTH_NT;
                        testExistDir.Properties["DefaultDoc"].Value = "default.aspx";
                        // 513 grants read and script access, as for the virtual directories above.
                        testExistDir.Properties["AccessFlags"].Value = 513;
                    }
                    
                    testExistDir.Invoke("AppCreate2", new object[] {0});

                    testExistDir.CommitChanges();
                    dir.CommitChanges();
                    // Both entries are closed only after their changes are committed.
                    testExistDir.Close();
                    dir.Close();
                    Console.WriteLine(ResourceText.GetString("WEB_APP_CREATED_ON_SERV", new object[] { newWEBAppName, Server }));
                }
                catch (Exception ex)
                {
                    throw ex;
                }

        }

        /// <summary>
        /// Builds a new IIS site with a fresh numeric ID, a port binding and a Root virtual
        /// directory pointing at pathToRoot, and returns that ID.
        /// </summary>
        public int CreateWebSite(string server, string port, string webSiteName, string pathToRoot)
        {
            System.DirectoryServices.DirectoryEntry parent = new System.DirectoryServices.DirectoryEntry("IIS://" + server + "/W3SVC");
            // Get an unused site number

            int iRet = 0;
            try
            {
                // The new ID is one more than the highest existing site number: with sites 1, 2
                // and 5 present, iRet ends at 6.
                foreach (System.DirectoryServices.DirectoryEntry d in parent.Children)
                {
                    if (d.SchemaClassName == "IIsWebServer")
                    {
                        // A site whose name is not numeric makes Convert.ToInt32 throw, which ends
                        // the call through the rethrow below.
                        int name = Convert.ToInt32(d.Name);
                        if (name >= iRet)
                            iRet = name + 1;

                    }
                }

                // Creates the site through ADSI; the Put values are held until SetInfo saves them,
                // which must happen before the Root child is added.
                System.DirectoryServices.DirectoryEntry site = (System.DirectoryServices.DirectoryEntry)parent.Invoke("Create", new object[] { "IIsWebServer", iRet });
                site.Invoke("Put", new object[] { "ServerComment", webSiteName });
                site.Invoke("Put", new object[] { "KeyType", "IIsWebServer" });
                // Binding text has the form IP:port:host; with port "8080" this gives ":8080:",
                // that is, no fixed IP address and no host header.
                site.Invoke("Put", new object[] { "ServerBindings", ":" + port + ":" });
                site.Invoke("Put", new object[] { "ServerState", 2 });
                site.Invoke("Put", new object[] { "FrontPageWeb", 1 });
                site.Invoke("Put", new object[] { "DefaultDoc", "Default.aspx" });
                // The secure binding is always port 443, whatever port is passed in.
                site.Invoke("Put", new object[] { "SecureBindings", ":443:" });
                site.Invoke("Put", new object[] { "ServerAutoStart", 1 });
                site.Invoke("Put", new object[] { "ServerSize", 1 });
                site.Invoke("SetInfo", new object[] { });
                // Root is created under the saved site, and its AppRoot is built from the same ID,
                // for example "LM/W3SVC/6/Root".
                System.DirectoryServices.DirectoryEntry root = site.Children.Add("Root", "IISWebVirtualDir");
                root.Properties["AppIsolated"][0] = 2;
                root.Properties["Path"][0] = pathToRoot;
                root.Properties["AccessFlags"][0] = 513;
                root.Properties["FrontPageWeb"][0] = 1;
                root.Properties["AppRoot"][0] = "LM/W3SVC/" + iRet + "/Root";
                root.Properties["AppFriendlyName"][0] = "Root";
                // Root is committed before the site, as with the virtual directories above.
                root.CommitChanges();
                site.CommitChanges();
                Console.WriteLine(ResourceText.GetString("WEB_SITE_CREATED_ON_SERV", new object[] { webSiteName, server }));
                return iRet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
