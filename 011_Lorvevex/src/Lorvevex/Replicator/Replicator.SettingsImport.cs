/*
 * Exports and imports replicator farm configuration as XML, and lazily creates optional connection
 * objects. On export, CreateFarmElement writes a Farm element named after this machine, with a
 * WebApplications child that each publish server fills with its own export. On import,
 * ImportSettings loads the file with external resolution turned off. It picks a Farm element by
 * machine name or by template name through GetFarmElement, and rejects schemas older than the
 * current one. It then stops the replicator service while ProcessWebApplications finds, creates or
 * recreates a publish server for each WebApplication node and hands that node over. Timer jobs and
 * solution deployment run after the service is restored.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections;

using System.Reflection;
using System.IO;
using System.ServiceProcess;


using Brabefen.Connections.Replicator;
using Brabefen.KPI;
using Brabefen.KPI.Common;

using Brabefen.Replicator;
using Brabefen.Replicator.KPI;
using Brabefen.Replicator.Interfaces.Monitor;

using Lorvevex.Replicator.Utilities;
using System.Configuration;

using Microsoft.SharePoint;
using Lorvevex.Common;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Replicator.Interfaces.CloudServices;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator
{
  /// <summary>
  /// The root object for Replicator
  /// </summary> 
  public partial class Replicator : ApplicationRoot
  {
    private static string _repInstallPath = string.Empty;
    private static string _sdcTemplatePath = string.Empty;
    private static string _repDataPath = string.Empty;
    private static ReplicatorSettings _replicatorSettings = null;
    private static Versions _versions = new Versions();
    private static Version _repVersion = null;
    /// <summary>
    /// Defaults to the local machine name, the same value written as the Farm name on export and
    /// matched by default on import.
    /// </summary>
    private static string _engineName = System.Environment.MachineName;

    #region Static Members

    /// <summary>
    /// Explicit values 0, 1 and 2 fix each member's numeric form, so int casts stay stable if
    /// members are reordered.
    /// </summary>
    public enum SharePointCompatibilityRange
    {
        AllVersions = 0,
        OldVersions = 1, //WSS3.0, MOSS2007 and 2010
        NewVersions = 2 //2013, Project 2013, Project Server 2013, Project On Premises...
    }

    #endregion

    /// <summary>
    /// Method returns the farm settings
    /// </summary>
    private XmlElement CreateFarmElement(XmlDocument XmlDoc, Hashtable ExportSettings)
    {
      // The element carries the schema namespace. ImportSettings later parses the last path
      // segment of that namespace as the schema version, so an exported file passes the current
      // version check.
      XmlElement replicator = XmlDoc.CreateElement("Farm", Constants.SCHEMA_IDENTIFIER);

      //Add Farm Node
      XmlAttribute farmNameAttribute = XmlDoc.CreateAttribute("name");
      
      // Export always names the farm after this machine. GetFarmElement matches that name
      // case-insensitively on import, and a name of localhost is mapped to the importing machine.
      farmNameAttribute.Value = System.Environment.MachineName;
      replicator.Attributes.Append(farmNameAttribute);

      XmlAttribute versionAttribute = XmlDoc.CreateAttribute("version");
      versionAttribute.Value = ReplicatorVersion.ToString();
      replicator.Attributes.Append(versionAttribute);

      // This must stay the Farm element's first child, because ProcessWebApplications reads
      // farmNode.ChildNodes[0] as the WebApplications list.
      XmlElement pubistServers = XmlDoc.CreateElement("WebApplications", Constants.SCHEMA_IDENTIFIER);
      ReplicatorWriteVerbose.WriteVerbose("Begin processing Web Applications.");
      foreach (PublishServer pubServer in this.PublishServers)
      {
          ReplicatorWriteVerbose.WriteVerbose(string.Format("Processing Web Application, {0}.", pubServer.Name));
          // Each publish server builds its own WebApplication subtree in the same document, and
          // ExportSettings is passed through unchanged.
          pubistServers.AppendChild(pubServer.ExportSettings(XmlDoc, ExportSettings));
          ReplicatorWriteVerbose.WriteVerbose(string.Format("Successfully completed processing Web Application, {0}.", pubServer.Name));
      }
      ReplicatorWriteVerbose.WriteVerbose("Successfully completed processing Web Applications.");

      replicator.AppendChild(pubistServers);

      return replicator;
    }

    /// <summary>
    /// Import the replicator settings from the supplied xml file
    /// <param name="ImportFilePath">The xml file to import the settings from</param>
    /// <param name="ClearConfiguration">True / False to clear the existing configuration</param>
    /// <param name="ImportSettings">Contains Import Settings, null currently supported</param>
    /// </summary>
    public void ImportSettings(string ImportFilePath, bool ClearConfiguration, Hashtable ImportSettings)
    {
        // A null or empty path is rejected before any file access; a path to a missing file is
        // rejected next with ArgumentException.
        if (string.IsNullOrEmpty(ImportFilePath))
        {
            throw new ArgumentNullException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_MISSING_FILENAME"));
        }

        FileInfo fileInf = new FileInfo(ImportFilePath);
        if (!fileInf.Exists)
        {
            throw new ArgumentException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_FILENAME_DNE"));
        }

        // A null table is replaced by an empty one, so the Contains checks below and in
        // GetLocalFarmUrlVariant never meet null, and callees always receive a table.
        if (ImportSettings == null)
        {
            ImportSettings = new Hashtable();
        }

        XmlDocument XmlDoc = new XmlDocument();
        // Resolvers are cleared on both the document and the reader, so DTDs and external entities
        // referenced by the file are not resolved.
        XmlDoc.XmlResolver = null;
        using (XmlTextReader txtRdr = new XmlTextReader(new StreamReader(ImportFilePath)))
        {
            txtRdr.XmlResolver = null;
            XmlDoc.Load(txtRdr);
        }

        string localFarm = System.Environment.MachineName;
        // UseFarmAsTemplate names a farm in the file to apply here instead of this machine's own
        // entry. The same key later makes GetLocalFarmUrlVariant rewrite every web application URL
        // to this machine's host.
        if (ImportSettings.Contains("UseFarmAsTemplate"))
        { // Get the first Farm element for use as the template
            localFarm = (string)ImportSettings["UseFarmAsTemplate"];
        }

        XmlNode farmNode = GetFarmElement(XmlDoc, localFarm);
        if (farmNode == null)
        {
            // Separate messages report whether the missing farm was a requested template or this
            // machine's own entry.
            if (ImportSettings.Contains("UseFarmAsTemplate"))
            {
                throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_FARM_SETTINGS_DNE_TEMPLATE", localFarm));
            }
            else
            {
                throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_FARM_SETTINGS_DNE", localFarm));
            }
        }
        ReplicatorWriteVerbose.WriteVerbose(string.Format("Farm details found for {0}.", localFarm));

        XmlNamespaceManager xmlNS = new XmlNamespaceManager(XmlDoc.NameTable);
        string NSurl = farmNode.NamespaceURI;
        // The schema version is the text after the last slash of the namespace URI. For example, a
        // farm namespace ending in /4.0 against a current identifier ending in /5.0 gives 4.0 <
        // 5.0, so the import is refused; equal or newer versions pass. Text that is not a valid
        // version makes the Version constructor throw.
        Version imported_version = new Version(NSurl.Substring(NSurl.LastIndexOf('/') + 1));
        Version rep_version = new Version(Constants.SCHEMA_IDENTIFIER.Substring(Constants.SCHEMA_IDENTIFIER.LastIndexOf('/') + 1));
        if (imported_version < rep_version)
        {
            throw new ReplicatorException(ResourceText.GetString("LOWER_SCHEMA_VERSION_ERR_IMPORT_REPLICATOR_SETTINGS"));
        }

        // The Rep prefix is bound to the file's own namespace rather than the current one, so
        // callees resolving Rep match files whose schema version is newer.
        xmlNS.AddNamespace("Rep", NSurl);
        // The service is stopped only while web application settings are applied, and is restarted
        // only if it was running before, even when ProcessWebApplications throws.
        bool suspendedService = controlReplicatorService(false);
        try
        {
            ProcessWebApplications(xmlNS, farmNode, ClearConfiguration, ImportSettings);
        }
        finally
        {
            // Enable the Replicator Service.
            if (suspendedService)
            {
                controlReplicatorService(true);
            }
        }
        // Reached only after ProcessWebApplications succeeds, since an exception from it leaves
        // ImportSettings once the finally block has run.
        ForceWSSJobs();
        DeployWSSSolutions(string.Empty, false);
        ForceWSSJobs();
        ReplicatorWriteVerbose.WriteVerbose(string.Format("Successfully applied farm settings for farm {0} contained in {1}.", localFarm, ImportFilePath));
    }

    /// <summary>
    /// Returns the first Farm child of the root whose name attribute matches localFarmName
    /// case-insensitively, or null if none matches. The root must carry the product's short name.
    /// Children are checked as they are walked, so a non-Farm node before the match throws, while
    /// nodes after the match are never inspected. A Farm without a name attribute throws
    /// NullReferenceException.
    /// </summary>
    private XmlNode GetFarmElement(XmlDocument XmlDoc, string localFarmName)
    {
        XmlNode farm = null;
        XmlNode rootNode = XmlDoc.DocumentElement;
        if (!rootNode.Name.Equals(Replicator.SHORTPRODUCTNAME))
        {
            throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_ROOT_NODE_NAME"));
        }

        //parse the document
        // retrieve the farm node
        foreach (XmlNode childNode in rootNode.ChildNodes)
        {
            if (!childNode.Name.Equals("Farm"))
            {
                throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_FARM_NODE_NAME"));
            }

            string farmName = childNode.Attributes["name"].Value;
            // use the 'real' farm name
            if (farmName.Equals("localhost", StringComparison.InvariantCultureIgnoreCase))
            {
                // The name here equals localhost apart from case, so lower-casing and replacing
                // yields just the machine name; LocalHost, for example, becomes the importing
                // machine's name.
                farmName = farmName.ToLower().Replace("localhost", System.Environment.MachineName);
            }

            if (farmName.Equals(localFarmName, StringComparison.InvariantCultureIgnoreCase))
            {
                farm = childNode;
                break;
            }
        }
        return farm;
    }

    /// <summary>
    /// The root must carry the product's short name, and its first child must be KPISets; otherwise
    /// a ReplicatorException is thrown. A root with no children makes FirstChild null, and the name
    /// check then throws NullReferenceException.
    /// </summary>
    private XmlNode GetReplicatorKPISetCollectionElement(XmlDocument XmlDoc)
    {
        XmlNode replicatorKPISetCollection = null;
        XmlNode rootNode = XmlDoc.DocumentElement;

        if (!rootNode.Name.Equals(Replicator.SHORTPRODUCTNAME))
        {
            throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_ROOT_NODE_NAME"));
        }

        replicatorKPISetCollection = rootNode.FirstChild;

        if (!replicatorKPISetCollection.Name.Equals("KPISets"))
        {
            throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_KPI_SETTINGS_KPISETS_NODE_NAME"));
        }
        return replicatorKPISetCollection;
    }
    /// <summary>
    /// Control the Replicator Service: Enable / Disable
    /// Returns if the service was running (true) or stopped (false)
    /// </summary>
    /// <param name="enable"></param>
    private bool controlReplicatorService(bool enable)
    {
        // Only the stop path can return true, and only when the service was Running. The start
        // path always returns false, and ImportSettings ignores that result.
        bool suspendedService = false;
        ServiceController svcCtrl = new ServiceController();
        string serviceName = "Brabefen Replicator Service";
        svcCtrl.ServiceName = serviceName;
        ServiceControllerStatus status = ServiceControllerStatus.Stopped;

        // Remember whether the service was running prior to disabling it.
        try
        {
            // If the status cannot be read, for instance when the service is not installed, it
            // stays Stopped. Stopping then does nothing and returns false, while starting calls
            // Start and surfaces any failure as a ReplicatorException.
            status = svcCtrl.Status;
        }
        catch
        {
        }

        if (enable)
        {
            try
            {
                // Only a fully Stopped service is started; pending or paused states are left
                // alone. Start is not waited on, so the service may still be starting when this
                // returns.
                if (status == ServiceControllerStatus.Stopped)
                {
                    svcCtrl.Start();
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Successfully started {0}.", serviceName));
                }
            }
            catch
            {
                throw new ReplicatorException(string.Format("Error starting {0}.", serviceName));
            }
        }
        else
        {
            try
            {
                // A service in any other state, such as Paused or StopPending, is not stopped, and
                // false is returned, so ImportSettings will not restart it.
                if (status == ServiceControllerStatus.Running)
                {
                    // Set before Stop so the caller learns the service was running. Stop is
                    // waited on, so the service has stopped when the import begins.
                    suspendedService = true;
                    svcCtrl.Stop();
                    svcCtrl.WaitForStatus(ServiceControllerStatus.Stopped);
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Successfully stopped {0}", serviceName));
                }
            }
            catch (Exception ex)
            {
                throw new ReplicatorException(string.Format("Error stopping {0}. Details '{1}", serviceName, ex.Message));
            }
        }

        return suspendedService;
    }

    /// <summary>
    /// Load the WebApplication settings contained within the XML file
    /// The expected format of the XML File is (farmName Attribute on Root, the entire WA node):
    /// <Farm name="farmName">
    ///   <WebApplications>
    ///     <WebApplication url="http://localhost/" webapplicationid="ABCD-EFGH-IJKL-MNOP>
    ///       .
    ///     </WebApplication>
    ///   </WebApplications>
    /// </Farm>
    /// </summary>
    /// <param name="xmlNS">The NameSpace Manager</param>
    /// <param name="farmNode">The Farm Node</param>
    /// <param name="ClearConfiguration">ClearConfiguration True or False</param>
    /// <param name="ImportSettings">HashTable of optional import settings</param>
    private void ProcessWebApplications(XmlNamespaceManager xmlNS, XmlNode farmNode, bool ClearConfiguration, Hashtable ImportSettings)
    {
        // Makes one pass per child of the WebApplications element. A ReplicatorException while
        // creating a server skips only that node. Other exceptions end the loop and reach
        // ImportSettings, whose finally block restores the service.
        foreach (XmlNode webApp in farmNode.ChildNodes[0].ChildNodes)
        { // farmNode.ChildNodes[0] == WebApplicaitons element.
            // The url attribute is required, so a missing one throws and aborts the whole import.
            // The URL is mapped to this machine for template imports before it is used for lookup
            // or creation.
            string url = RetrieveAttributeFromNode("url", webApp, true).Value.ToString();
            url = GetLocalFarmUrlVariant(url, ImportSettings);
            ReplicatorWriteVerbose.WriteVerbose(string.Format("Applying settings to Web Application {0}.", url));
            // Guid.Empty stands for no id in the file. A lookup by it is still attempted, and its
            // errors are swallowed like any lookup error, so the URL lookup follows.
            Guid Id = Guid.Empty;
            XmlAttribute itemIDAttr = RetrieveAttributeFromNode("webapplicationid", webApp, false);
            if ((itemIDAttr) != null && itemIDAttr.Value.ToString() != null)
            {
                Id = new Guid(RetrieveAttributeFromNode("webapplicationid", webApp, false).Value.ToString());
            }

            PublishServer ps = null;
            try
            {
                ps = PublishServers.GetPublishServerByID(Id);
            }
            catch { }
            // Lookup runs by id first and URL second, so a server whose URL changed is still
            // matched by its id.
            if (ps == null)
            {
                try
                {
                    ps = PublishServers.GetPublishServerByURL(url);
                }
                catch { }
            }
            // With ClearConfiguration, the matched server is deleted and recreated from the file,
            // discarding settings the file omits. Otherwise the existing server receives the
            // file's settings in place.
            if (ps != null & ClearConfiguration)
            {
                ps.Delete();
                ps = null;
            }

            if (ps == null)
            {
                try
                {
                    string type = this.retrieveSetting<string>("TypeName", webApp, false);
                    string assembly = this.retrieveSetting<string>("AssemblyName", webApp, false);
                    // Only when both TypeName and AssemblyName are absent is the default server
                    // created from the URL alone. Otherwise the named type is created with the
                    // file's id and Name and an empty Configuration element. Absent attributes
                    // come back null because throwError is false.
                    if (string.IsNullOrEmpty(type) && string.IsNullOrEmpty(assembly))
                    {
                        ps = PublishServers.Add(url, true);
                    }
                    else
                    {
                        string name = this.retrieveSetting<string>("Name", webApp, false);
                        ps = PublishServers.Add(Id, name, true, type, assembly, @"<Configuration />");
                    }
                    // New servers are saved with DeploySolutions off. ImportSettings deploys
                    // solutions once, after every web application has been processed.
                    SPPublishServer spps = (SPPublishServer)ps;
                    spps.DeploySolutions = false;
                    ps.Update();
                }
                catch (ReplicatorException ex)
                {
                    ex.LogException();
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(ex.Message);
                    Console.ForegroundColor = ConsoleColor.White;
                    // The error is logged and echoed in red, and continue skips only this node's
                    // settings, so the remaining web applications are still processed.
                    continue;
                }
            }

            // A publish server of any type other than SPPublishServer throws InvalidCastException
            // here and aborts the import.
            SPPublishServer publishServer = (SPPublishServer)ps;
            publishServer.DeploySolutions = false;

            // import the remaining settings
            ps.ImportSettings(xmlNS, webApp, ImportSettings);
        }
    }

    /// <summary>
    /// Retrieve the required attribute from the XMLNode
    /// <param name="attributeName"></param>
    /// <param name="node"></param>
    /// <param name="throwError"></param>
    /// <returns></returns>
    /// </summary>
    private XmlAttribute RetrieveAttributeFromNode(string attributeName, XmlNode node, bool throwError)
    {
        // Returns the attribute or null. With throwError set, a missing attribute raises a
        // ReplicatorException naming the attribute and node, and the catch rethrows it unchanged.
        // Without throwError, every failure, including a node with no attribute collection, yields
        // null.
        XmlAttribute importMapping = null;
        try
        {
            importMapping = node.Attributes[attributeName];
            if (importMapping == null)
            {
                // The web application node, and any sub-node that will 
                // be read will throw an error if the xml file are missing
                // required attributes
                if (throwError)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_REQ_ATTRIB_MISSING", attributeName, node.Name));
                }
            }
        }
        catch
        {
            if (throwError)
            {
                throw;
            }
        }
        return importMapping;
    }

    protected T retrieveSetting<T>(string SettingName, XmlNode node, bool throwError)
    {
        // A missing attribute or a failed conversion returns default(T) when throwError is false:
        // null for string, Guid.Empty for Guid, 0 for int. With throwError true, the exception
        // propagates.
        T returnValue = default(T);
        XmlAttribute settingValue = null;
        try
        {
            settingValue = node.Attributes[SettingName];
            if (settingValue == null)
            {
                // The web application node, and any sub-node that will 
                // be read will throw an error if the xml file are missing
                // required attributes
                if (throwError)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_REQ_ATTRIB_MISSING", SettingName, node.Name));
                }
            }

            // A string is returned as is. Guid uses its string constructor, and enums use
            // Enum.Parse, which here is case-sensitive and also accepts numeric text. Other types
            // use a public static Parse(string) found by reflection; T=int with "42" calls
            // int.Parse and gives 42. A type with no such method yields default(T) silently.
            // Errors from reflected calls arrive wrapped in TargetInvocationException.
            if (typeof(T) == typeof(string))
            {
                returnValue = (T)(object)settingValue.Value;
            }
            else if (typeof(T) == typeof(Guid))
            {
                ConstructorInfo constructor = typeof(T).GetConstructor(new Type[] { typeof(string) });
                if (constructor != null)
                {
                    returnValue = (T)constructor.Invoke(new object[] { settingValue.Value });
                }
            }
            else if (typeof(T).IsEnum)
            {
                returnValue = (T)Enum.Parse(typeof(T), settingValue.Value);
            }
            else
            {
                MethodInfo parse = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
                if (parse != null)
                {
                    returnValue = (T)parse.Invoke(null, new object[] { settingValue.Value });
                }
            }
        }
        catch
        {
            if (throwError)
            {
                throw;
            }
        }
        return returnValue;
    }

    private string GetLocalFarmUrlVariant(string url, Hashtable ImportSettings)
    {
        //http://sharepointserver:80/;
        //if UseFarmAsTemplate, above should become, http://localhost:80/;
        string returnURI = url;
        if (ImportSettings.Contains("UseFarmAsTemplate"))
        { // Get the first Farm element for use as the template
            // Splitting on colons, a URL with host sharepointserver and port 80 gives three parts:
            // the scheme, the host with its leading slashes, and 80/. The result is the scheme,
            // then this machine's name, then :80/. Without a port there are only two parts, so the
            // result ends in a slash and any path after the host is dropped. Only the third part
            // is kept, so text after a further colon is lost.
            string[] splitURL = url.Split(':');
            returnURI = splitURL[0] + "://" + System.Environment.MachineName;
            if (splitURL.Length > 2)
            {
                returnURI += ":" + splitURL[2];
            }
            else
            {
                returnURI += "/";
            }
        }

        return returnURI;
    }

    private XmlElement CreateKPISetsElement(XmlDocument XmlDoc, Hashtable ExportSettings)
    {
      return LocalFarmKPISets.ExportSettings(XmlDoc, ExportSettings);
    }

    #region MonitorConnection

    public IMonitorConnection GetMonitorConnection()
    {
      // The connection is created once and cached in the instance field. While creation fails or
      // is skipped, the field stays null and every call retries the load.
      if (this._monitorConnection == null)
      {
        Type type = null;
        // The load happens only when the major version is 15 or above; otherwise null is returned.
        // A missing or unloadable assembly is tolerated, other load errors propagate, and a
        // failing constructor also leaves null.
        if ((int)Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion >= 15)
        {
          Assembly monitorAssemby = null;
          try
          {
            monitorAssemby = Assembly.Load("Brabefen.Replicator.Monitor");
          }
          catch (FileLoadException)
          {

          }
          catch (FileNotFoundException)
          {

          }
          if (monitorAssemby != null)
          {
            type = monitorAssemby.GetType("Brabefen.Replicator.Monitor.MonitorConnection");
          }
        }
        if (type != null)
        {
          try
          {
            _monitorConnection = (IMonitorConnection)Activator.CreateInstance(type);
          }
          catch { }
        }
      }
      return _monitorConnection;
    }
    #endregion

    #region CloudServicesConnection

    public ICloudServicesConnection CloudServicesConnection
    {
      get
      {
        // Uses the same load-by-name scheme as GetMonitorConnection: the result is cached on
        // success, and the field stays null and is retried on the next read otherwise.
        if (this._cloudServicesConnection == null)
        {
          Type type = null;
          if ((int)Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion >= 15)
          {
            Assembly Assemby = null;
            try
            {
              Assemby = Assembly.Load("Brabefen.Connections.Tornenor");
            }
            catch (FileLoadException)
            {

            }
            catch (FileNotFoundException)
            {

            }
            if (Assemby != null)
            {
              type = Assemby.GetType("Brabefen.Connections.Tornenor.Connection");
            }
          }
          if (type != null)
          {
            try
            {
              _cloudServicesConnection = (ICloudServicesConnection)Activator.CreateInstance(type);
            }
            catch { }
          }
        }
        return _cloudServicesConnection;
      }
    }

    #endregion

    #region Package Format

    public IEntityRepository CreateEntityRepository()
    {
      // Returns a new repository on each call, bound to this instance and its configuration
      // database.
      return new Brabefen.Replicator.Entities.EntityRepository(this, this.ReplicatorConnection.ReplicatorConfigDatabase);
    }

    #endregion
  }
}
