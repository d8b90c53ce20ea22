/*
 * Defines two repadm command jobs. After base.Execute, ReplicationReport checks the list and
 * folder argument combinations and prints a legend of the report markers. It can narrow a web
 * map's matching list map to one folder, then hands the comparison and any queueing to
 * Map.GenerateReplicationReport. DumpInfo collects diagnostics for a local administrator: it
 * resolves an output directory and writes license and package-status files. It also exports
 * settings and copies recent ULS logs, registering each file with a SynfoStats instance that
 * builds the zip, which is uploaded when a sanitized SupportTicket value remains.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Threading;
using System.Xml;

using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Jobs;
using Lorvevex.Common;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.SynfoStats;

namespace Lorvevex.Replicator.Jobs
{
    /// <summary>
    /// Replication Report - Command
    /// </summary>
    [Serializable]
    public class ReplicationReport : MapBase
    {
        /// <summary>
        /// Command-line switches that are passed into the report call in Execute. All of them start
        /// off or empty except _verbose, which defaults to true.
        /// </summary>
        protected bool _queueEvents = false;
        protected bool _keyMode = false;
        protected bool _forceMatchMode = false;
        protected bool _showRemoteItems = false;
        protected bool _includeChildren = false;
        protected bool _onlySpecifiedFolder = false;
        /// <summary>
        /// Passed to GenerateReplicationReport negated, so setting UseCachedData to true sends
        /// false in that position.
        /// </summary>
        protected bool _useCachedData = false;
        protected bool _verbose = true;
        protected bool _ignoreConflicts = false;
        protected string _listTitle = String.Empty;
        protected string _listFolder = String.Empty;
        /// <summary>
        /// Empty by default and passed through unchanged as the queue set tag.
        /// </summary>
        protected string _queueSetName = String.Empty;

        public ReplicationReport()
            : base()
        {
        }

        public override string Name
        {
            get { return "Replication Report"; }
        }

        public override string Description
        {
            get
            {
                string description = "Create a report showing unsynchronized content." + Environment.NewLine;
                description += "Url                   - Enter a Url to a Web Application, Site Collection or" + Environment.NewLine;
                description += "Url                   - a Web Site." + Environment.NewLine;
                description += "IncludeChildren       - Include child web sites under the Url specified. If" + Environment.NewLine;
                description += "                        you do not specify this parameter, then child web" + Environment.NewLine;
                description += "                        sites are not included." + Environment.NewLine;
                description += "MapFamily             - The name of a Map Family to compare against. If you" + Environment.NewLine;
                description += "                        do not specify a Map Family, then Replicator will use" + Environment.NewLine;
                description += "                        a Map Family matching the Url." + Environment.NewLine;
                description += "Type                  - Specify whether the included Url is to a Web" + Environment.NewLine;
                description += "                        Application, Site Collection or a Web Site. If this" + Environment.NewLine;
                description += "                        parameter is missing, the Url will be interpreted as a" + Environment.NewLine;
                description += "                        Web Site." + Environment.NewLine;
                description += "Connection            - The name of a connection specifying the target. If you" + Environment.NewLine;
                description += "                        do not specify a connection, then all connections" + Environment.NewLine;
                description += "                        included in the Map Family will be used." + Environment.NewLine;
                description += "QueueEvents           - Queue out of sync events." + Environment.NewLine;
                description += "UseCachedData         - Use existing cached remote data." + Environment.NewLine;
                description += "ShowRemoteItems       - Show queue items that only exist on the target." + Environment.NewLine;
                description += "ListTitle             - The title for a specific list to compare." + Environment.NewLine;
                description += "ListFolder            - The URL, relative to the List, to be used for filtering comparisons." + Environment.NewLine;
                description += "                        The ListTitle argument is required for this to function." + Environment.NewLine;
                description += "OnlySpecifiedFolder   - Specify whether subfolders inside the folder defined by ListFolder are " + Environment.NewLine;
                description += "                        visited for comparison. The ListFolder argument is required for this to function." + Environment.NewLine;
                description += "Verbose               - Output more detailed information." + Environment.NewLine;
                description += "ForceMatchMode        - Match list items on both the source and target, with " + Environment.NewLine;
                description += "                        the same title, that have not been replicated to the target." + Environment.NewLine;
                description += "OnlyKeys              - Include only the Replicator keys when queueing." + Environment.NewLine;
                description += "QueueSetName          - Tag all the events queued with the specified name." + Environment.NewLine;
                description += "IgnoreConflicts       - Ignore possible conflicts at the destination." + Environment.NewLine;
                description += Environment.NewLine;
                description += "Example:" + Environment.NewLine;
                description += "repadm -o ReplicationReport -Url http://corporateoffice" + Environment.NewLine;
                description += "-IncludeChildren True -MapFamily PortalMapFamily" + Environment.NewLine;
                description += "-Connection CorporateToLondon -ListTitle Announcements" + Environment.NewLine;
                description += "-QueueEvents";

                return description;
            }
        }

        public override string Help
        {
            get
            {
                string help = "Arguments:" + Environment.NewLine;
                help += "\t\t-Url <Url>" + Environment.NewLine;
                help += "\t\t[-IncludeChildren <True|False>]" + Environment.NewLine;
                help += "\t\t[-MapFamily <Map Family Name>]" + Environment.NewLine;
                help += "\t\t[-Type <WebApplication|SiteCollection|WebSite>]" + Environment.NewLine;
                help += "\t\t[-Connection <Connection Name>]" + Environment.NewLine;
                help += "\t\t[-QueueEvents <True|False>]" + Environment.NewLine;
                help += "\t\t[-UseCachedData <True|False>]" + Environment.NewLine;
                help += "\t\t[-ShowRemoteItems <True|False>]" + Environment.NewLine;
                help += "\t\t[-ListTitle <Title of List>]" + Environment.NewLine;
                help += "\t\t[-ListFolder <URL relative to the List>]" + Environment.NewLine;
                help += "\t\t[-OnlySpecifiedFolder <True|False>]" + Environment.NewLine;
                help += "\t\t[-Verbose <True|False>]" + Environment.NewLine;
                help += "\t\t[-ForceMatchMode <True|False>]" + Environment.NewLine;
                help += "\t\t[-OnlyKeys <True|False>]" + Environment.NewLine;
                help += "\t\t[-QueueSetName <Queue Set Name>]" + Environment.NewLine;
                help += "\t\t[-IgnoreConflicts <True|False>]" + Environment.NewLine;

                return help;
            }
        }

        public bool QueueEvents
        {
            get { return _queueEvents; }
            set { _queueEvents = value; }
        }

        public bool OnlyKeys
        {
            get { return _keyMode; }
            set { _keyMode = value; }
        }

        public bool ForceMatchMode
        {
            get { return _forceMatchMode; }
            set { _forceMatchMode = value; }
        }

        public bool ShowRemoteItems
        {
            get { return _showRemoteItems; }
            set { _showRemoteItems = value; }
        }

        public bool Verbose
        {
            get { return _verbose; }
            set { _verbose = value; }
        }

        public string ListTitle
        {
            get { return _listTitle; }
            set { _listTitle = value; }
        }

        /// <summary>
        /// Parsed with Convert.ToBoolean, so any text other than true or false (in any case) throws
        /// FormatException, and null becomes false.
        /// </summary>
        public string IncludeChildren
        {
            get { return _includeChildren.ToString(); }
            set { _includeChildren = Convert.ToBoolean(value); }
        }

        public string ListFolder
        {
            get { return _listFolder; }
            set { _listFolder = value; }
        }

        public bool OnlySpecifiedFolder
        {
            get { return _onlySpecifiedFolder; }
            set { _onlySpecifiedFolder = value; }
        }

        public bool UseCachedData
        {
            get { return _useCachedData; }
            set { _useCachedData = value; }
        }

        public bool IgnoreConflicts
        {
            get { return _ignoreConflicts; }
            set { _ignoreConflicts = value; }
        }       

        public string QueueSetName
        {
            get { return _queueSetName; }
            set { _queueSetName = value; }
        }

        /// <summary>
        /// The three argument checks throw ReplicatorException before any legend is printed. For
        /// example, ListFolder "Docs" with no ListTitle fails at the first check.
        /// </summary>
        public override void Execute()
        {
            base.Execute();

            if (string.IsNullOrEmpty(ListTitle) && !string.IsNullOrEmpty(ListFolder))
            {
                throw new ReplicatorException("The ListTitle argument is required for ListFolder to function correctly");
            }

            // OnlySpecifiedFolder without a ListFolder is rejected, because the folder flag is
            // applied only together with a folder path below.
            if(OnlySpecifiedFolder && string.IsNullOrEmpty(ListFolder))
            {
                throw new ReplicatorException("The ListFolder argument is required for OnlySpecifiedFolder to function correctly.");
            }

            // ListFolder and IncludeChildren cannot be used together, whatever ListTitle holds.
            if (_includeChildren && !string.IsNullOrEmpty(ListFolder))
            {
                throw new ReplicatorException("The ListFolder argument cannot be used in combination with IncludeChildren.");
            }

            // The first two legend lines always print. The "---" line prints only when remote-only
            // items will be shown.
            ReplicatorWrite.Write("Items marked as *** are not in sync with the Target Web Application.");
            ReplicatorWrite.Write("Items marked as +++ only exist locally.");
            if (ShowRemoteItems)
            {
                ReplicatorWrite.Write("Items marked as --- do not exist locally.");
            }

            // This only prints a notice. Execution continues, and OnlyKeys is still passed to the
            // report unchanged.
            if (OnlyKeys && !ForceMatchMode)
            {
                ReplicatorWrite.Write("OnlyKeys can only be used in combination with ForceMatchMode.");
            }

            // Deletes are announced only when both QueueEvents and ShowRemoteItems are set.
            if (_queueEvents)
            {
                ReplicatorWrite.Write("Missing Items will be queued.");
                if (ShowRemoteItems)
                {
                    ReplicatorWrite.Write("Deletes will be queued.");
                }
            }

            // The folder filter applies only when Map is a WebReplicationMap. For any other map
            // type the ListFolder value reaches no list map.
            if (!string.IsNullOrEmpty(ListFolder))
            {
                if (Map is Lorvevex.Replicator.ReplicationMaps.WebReplicationMap)
                {
                    // Normalizes the ListFolder property itself to a forward-slash path with a
                    // leading slash, e.g. Docs\Sub becomes /Docs/Sub.
                    ListFolder = ListFolder.Replace('\\', '/');
                    if(!ListFolder.StartsWith("/"))
                    {
                        ListFolder = "/" + ListFolder;
                    }
                    Lorvevex.Replicator.ReplicationMaps.WebReplicationMap wrMap = (Lorvevex.Replicator.ReplicationMaps.WebReplicationMap)Map;
                    Lorvevex.Replicator.ReplicationMaps.ListReplicationMap listMap = null;
                    // A KeyNotFoundException while enumerating the list maps is treated like no
                    // match, which leads to the not-found exception below.
                    try
                    {
                        foreach (Lorvevex.Replicator.ReplicationMaps.ListReplicationMap map in wrMap.ListReplicationMaps)
                        {
                            // Titles are compared case-insensitively by upper-casing both sides,
                            // and the first matching list map wins.
                            if (map.MapOwner.EntityName.ToUpper() == ListTitle.ToUpper())
                            {
                                listMap = map;
                                break;
                            }
                        }
                    }
                    catch (KeyNotFoundException)
                    { }

                    if (listMap != null)
                    {
                        // The filter is stored on the list map object, which Map holds through
                        // wrMap, so the GenerateReplicationReport call below works on the narrowed
                        // map.
                        listMap.ListRelativeURL = ListFolder;
                        listMap.ReportOnlySpecifiedFolderFilter = OnlySpecifiedFolder;
                    }
                    else
                    {
                        throw new ReplicatorException(String.Format("List '{0}' specified by the ListTitle argument could not be found", ListTitle));
                    }
                }
            }
            // Arguments are positional: Server, the children flag, the queue flag, the negation of
            // UseCachedData, the remote-items flag, list title, verbose, force-match, only-keys,
            // queue set name and ignore-conflicts. Reordering them changes their meaning.
            Map.GenerateReplicationReport(this.Server, this._includeChildren, _queueEvents, !_useCachedData, ShowRemoteItems, ListTitle, Verbose, ForceMatchMode, OnlyKeys, QueueSetName, IgnoreConflicts);
        }

        /// <summary>
        /// Returns status text only when events were queued. Otherwise it prints a hint directly
        /// and returns an empty string.
        /// </summary>
        public override string PostExecuteStatus()
        {
            string status = string.Empty;
            if (_queueEvents)
            {
                status = "Out of sync items have been queued for Replication. Check Replication Monitor for details.";
            }
            else
            {
                ReplicatorWrite.Write("Note: Use -QueueEvents to queue items that are out of sync.");
            }
            return status;
        }
    }

    [Serializable]
    public class DumpInfo : IJob
    {
        /// <summary>
        /// Excluded from serialization; the Replicator property recreates it on first access
        /// whenever the field is null.
        /// </summary>
        [NonSerialized]
        private Replicator _replicator;
        protected string _dir;
        protected Boolean _includeRepEvents;
        /// <summary>
        /// Defaults to one day of replicated events when NumberOfDays is not supplied.
        /// </summary>
        protected int _numDays = 1;
        /// <summary>
        /// An empty value means no upload. Execute strips it to ASCII letters and digits before it
        /// is used.
        /// </summary>
        private string _supportTicket = String.Empty;

        public DumpInfo()
        {
        }

        public string Name
        {
            get
            {
                return "Run Support";
            }
        }

        public string Description
        {
            get
            {
                string description = "Run support program to assist Brabefen Support." + Environment.NewLine + Environment.NewLine;
                description += "ExportPath            - Directory where created XML file will be saved." + Environment.NewLine;
                description += "IncludeEvents         - Include the Replicated Events data." + Environment.NewLine;
                description += "NumberOfDays          - Number of days for the Replicated Events data." + Environment.NewLine;
                description += "SupportTicket         - Brabefen Support ticket number. This argument " + Environment.NewLine;
                description += "                        automatically uploads the log file to Brabefen." + Environment.NewLine;
                description += Environment.NewLine;
                description += "Example:" + Environment.NewLine;
                description += "repadm -o DumpInfo -ExportPath C:\\temp" + Environment.NewLine;

                return description;
            }
        }

        public virtual string Help
        {
            get
            {
                string help = "Arguments:" + Environment.NewLine;
                help += "\t[-ExportPath <Directory>]" + Environment.NewLine;
                help += "\t[-IncludeEvents]" + Environment.NewLine;
                help += "\t[-NumberOfDays <integer>]" + Environment.NewLine;
                help += "\t[-SupportTicket <ID>]" + Environment.NewLine;

                return help;
            }
        }

        /// <summary>
        /// Lazily creates one Replicator per job instance and reuses it for every later read: the
        /// system account check, the install path, the license and the publish servers.
        /// </summary>
        public Replicator Replicator
        {
            get
            {
                if (_replicator == null)
                {
                    _replicator = new Replicator();
                }
                return _replicator;
            }
        }

        public String ExportPath
        {
            get { return _dir; }
            set { _dir = value; }
        }

        public Boolean IncludeEvents
        {
            get { return _includeRepEvents; }
            set { _includeRepEvents = value; }
        }

        public int NumberOfDays
        {
            get { return _numDays; }
            set { _numDays = value; }
        }

        public string SupportTicket
        {
            get { return _supportTicket; }
            set { _supportTicket = value; }
        }

        public virtual string PreExecuteStatus()
        {
            return string.Empty;
        }        

        public virtual void Execute()
        {
            AppDomain domain = Thread.GetDomain();

            // Membership in the local Administrators role is required. A caller outside it gets an
            // exception before any file is written.
            bool adminFlag = true;
            string userName = String.Empty;
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                userName = identity.Name;
                if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                {
                    adminFlag = false;
                }
            }
            if (!adminFlag)
            {
                throw new Exception("Current user does not have the required permissions to run dumpinfo. Please switch to a Local Administration account and try again.");
            }
            else
            {
                // Lacking system account rights only produces a warning, and collection continues
                // with whatever can still be read.
                bool replicatorPresent = this.Replicator.IsSystemAccount;
                if (!replicatorPresent)
                {
                    System.Console.WriteLine("Current user does not have database permissions. DumpInfo will still run, but all information may not be gathered. Please switch to the Application Pool Central Administration account and try again to gather all information" + Environment.NewLine);
                }

                // Keeps only ASCII letters and digits, e.g. "AB-12 34" becomes "AB1234". A value
                // with no such characters becomes empty and turns the upload off.
                SupportTicket = Regex.Replace(SupportTicket, "[^a-zA-Z0-9]", string.Empty);

                string path = "";
                Lorvevex.SynfoStats.SynfoStats ss;
                // With no ExportPath, output goes to the install directory. A supplied path must
                // contain no invalid path characters and must be rooted. It is created if missing,
                // and any creation failure is rethrown as a general exception.
                if (String.IsNullOrEmpty(_dir))
                {
                    string installPath = Replicator.InstallPath;
                    DirectoryInfo dir = new DirectoryInfo(installPath);
                    if (dir != null)
                    {
                        path = installPath;
                    }
                    else
                    {
                        throw new Exception("Unable to find installation directory. Please try again.");
                    }
                }
                else
                {
                    path = _dir;
                    if (path.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                    {
                        throw new Exception("Entered path contains invalid characters. Please try again.");
                    }
                    else if (!Path.IsPathRooted(path))
                    {
                        throw new Exception("Entered path is not rooted. Please try again.");
                    }

                    if (!Directory.Exists(path))
                    {
                        try
                        {
                            Directory.CreateDirectory(path);
                        }
                        catch
                        {
                            throw new Exception("Unable to create specified directory. Please try again");
                        }
                    }
                }
                // Every later file name is appended straight onto path, so a trailing backslash is
                // added first, e.g. C:\temp becomes C:\temp\.
                if (!path.EndsWith("\\"))
                {
                    path += "\\";
                }

                // SynfoStats gets the process's current directory and the output directory, each
                // ending in a backslash.
                ss = new Lorvevex.SynfoStats.SynfoStats(Directory.GetCurrentDirectory() + "\\", path);
                ss.IncludeRepEvents = _includeRepEvents;
                ss.NumberOfDays = _numDays;

                // Each collection step has its own try block, so one failure does not stop the
                // others. License, package and ULS failures print a message, while a settings
                // export failure is silent.
                try
                {
                    ss.addExtFilesToZip(GetLicenseData(path));
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Failed to collect license key. " + e.Message);
                }

                try
                {
                    ExportReplicatorSettings ers = new ExportReplicatorSettings();
                    ers.Execute();
                    ss.addExtFilesToZip(ers.FileName);
                }
                catch
                {

                }

                try {
                    string pkgDataPath = GetPackageData(path);
                    ss.addExtFilesToZip(pkgDataPath);
                }
                catch(Exception pde)
                {
                    System.Console.WriteLine("Unable to collect Package Data. " + pde.Message);
                }

                try
                {
                    AddUlsLogsToZip(ss, path);
                }
                catch(Exception ae)
                {
                    System.Console.WriteLine("Unable to collect ULS logs. " + ae.Message);
                }

                System.Console.WriteLine();
                // The zip is built only after every extra file above has been registered, and the
                // upload below looks for that zip in the output directory, so this order must
                // hold.
                ss.GenerateSynfoStatsDocument();
                System.Console.WriteLine();

                // The upload is attempted only when a sanitized SupportTicket value is left.
                if (!string.IsNullOrEmpty(_supportTicket))
                {
                    UploadZipToSupportSite(path + "BrabefenReplicatorStats.zip");
                }
            }
        }

        /// <summary>
        /// Copies into the output directory each ULS log in the expanded log location whose name
        /// starts with this machine's name and ends in .log and that was written in the last two
        /// hours, then registers each copy with the zip.
        /// </summary>
        private void AddUlsLogsToZip(Lorvevex.SynfoStats.SynfoStats synfoStats, string path)
        {
            string logLocation = Environment.ExpandEnvironmentVariables(SPDiagnosticsService.Local.LogLocation);
            string[] logs = Directory.GetFiles(logLocation, Environment.MachineName + "*.log");

            for (int i = 0; i < logs.Length; ++i)
            {
                FileInfo file = new FileInfo(logs[i]);
                // The cutoff is relative to the current time: at 14:30 a log last written at 12:29
                // is skipped, and one written at 12:31 is copied.
                if (file.LastWriteTime >= DateTime.Now.AddHours(-2))
                {
                    // Overwrites any same-named file in the output directory, and it is the copy,
                    // not the original, that is registered.
                    File.Copy(logs[i], path + file.Name, true);
                    synfoStats.addExtFilesToZip(path + file.Name);
                }
            }
        }

        /* Append License key, farm id, and last refresh time to the dump info. */
        private string GetLicenseData(string path)
        {
            // Writes a plain-text summary to LicenseKey.txt, replacing any existing file, and
            // returns its path for the zip. Each license read casts to LorvevexLicense, so a
            // different license type throws InvalidCastException, which the caller reports as a
            // license collection failure.
            string licensePath = path + "LicenseKey.txt";
            using (StreamWriter file = new StreamWriter(licensePath))
            {
                file.WriteLine("License Key: " + ((LorvevexLicense)Replicator.License).LicenseKey);
                file.WriteLine("Used Data: " + LorvevexLicense.GetGBytesUsedData());
                file.WriteLine("Farm ID: " + SPFarm.Local.Id.ToString());
                file.WriteLine("Version: " + Lorvevex.Replicator.Replicator.ReplicatorVersion);
                file.WriteLine("Original install date: " + ((LorvevexLicense)Replicator.License).InstallDate);
                file.WriteLine("License Type: " + ((LorvevexLicense)Replicator.License).Type);
                file.WriteLine("License Status: " + ((LorvevexLicense)Replicator.License).LicenseStatusAsString);
                file.WriteLine("Maintenance Expiration: " + ((LorvevexLicense)Replicator.License).MaintenanceExpiration);
                file.WriteLine("Total Replicator Licenses: " + ((LorvevexLicense)Replicator.License).LicensedServers);
                file.WriteLine("Activated Licenses in all Farms: " + ((LorvevexLicense)Replicator.License).UsedServers);
                file.WriteLine("Activated Licenses in this Farm: " + ((LorvevexLicense)Replicator.License).ActivatedServersInFarm);
                file.WriteLine("License Last Refreshed: " + ((LorvevexLicense)Replicator.License).LicenseLastUpdatedTime);
                file.WriteLine("SharePoint Version: " + WSSVersionHelper.SharePointVersionNumber);
            }
            return licensePath;
        }

        /// <summary>
        /// Writes an XML report of every package, on every publish server, whose rollup status is
        /// Cancelled, Error (failed), TimedOut or Waiting (queued), together with its connections and history.
        /// </summary>
        private string GetPackageData(string path)
        {
            // The file gets a .txt name but holds the XML document built below. A PackageData root
            // holds one PublishServer element, with its Url, for each server.
            string packageDataPath = path + "PackageData.txt";
            XmlDocument document = new XmlDocument();

            XmlElement root = document.CreateElement("PackageData");
            document.AppendChild(root);

            foreach (PublishServer ps in Replicator.PublishServers)
            {
                // A PublishServer element is appended even when none of its packages pass the
                // status filter, so the output lists every server.
                XmlElement publishServer = document.CreateElement("PublishServer");
                root.AppendChild(publishServer);

                XmlAttribute psUrl = document.CreateAttribute("Url");
                psUrl.Value = ps.Url;
                publishServer.Attributes.Append(psUrl);

                foreach (ReplicationPackage package in ps.ReplicationPackages)
                {
                    // The filter looks only at RollupStatus. Packages in any other rollup state
                    // are left out of the output entirely.
                    if ((package.RollupStatus == PackageStatus.Cancelled) ||
                       (package.RollupStatus == PackageStatus.Error) ||
                       (package.RollupStatus == PackageStatus.TimedOut) ||
                       (package.RollupStatus == PackageStatus.Waiting))
                    {
                        XmlElement packageElement = document.CreateElement("Package");
                        publishServer.AppendChild(packageElement);

                        XmlAttribute packageName = document.CreateAttribute("Name");
                        packageName.Value = package.Name;
                        packageElement.Attributes.Append(packageName);

                        XmlAttribute packageId = document.CreateAttribute("Id");
                        packageId.Value = package.PackageID.ToString();
                        packageElement.Attributes.Append(packageId);

                        XmlAttribute packageState = document.CreateAttribute("State");
                        packageState.Value = package.StateAsString;
                        packageElement.Attributes.Append(packageState);

                        XmlAttribute packageDataState = document.CreateAttribute("DataState");
                        packageDataState.Value = package.DataState.ToString();
                        packageElement.Attributes.Append(packageDataState);

                        XmlAttribute packageLocalStatus = document.CreateAttribute("LocalStatus");
                        packageLocalStatus.Value = package.LocalStatus.ToString();
                        packageElement.Attributes.Append(packageLocalStatus);

                        XmlAttribute packageRollupStatus = document.CreateAttribute("RollUpStatus");
                        packageRollupStatus.Value = package.RollupStatus.ToString();
                        packageElement.Attributes.Append(packageRollupStatus);

                        XmlAttribute packageRollupStatusDate = document.CreateAttribute("RollUpStatusDate");
                        packageRollupStatusDate.Value = package.RollupStatusDate.ToString();
                        packageElement.Attributes.Append(packageRollupStatusDate);

                        XmlAttribute packageTotalTransferredSize = document.CreateAttribute("TotalTransferredSize");
                        packageTotalTransferredSize.Value = package.FormattedTotalTransferredSize;
                        packageElement.Attributes.Append(packageTotalTransferredSize);

                        // Each connection becomes a Connection element. A QueueItem child is added
                        // only when the connection has a queue item, so readers must allow for it
                        // being absent.
                        foreach(PackageConnection connection in package.PackageConnections)
                        {
                            XmlElement packageConnectionElement = document.CreateElement("Connection");
                            packageElement.AppendChild(packageConnectionElement);

                            XmlAttribute packageConnectionServerName = document.CreateAttribute("ServerName");
                            packageConnectionServerName.Value = connection.ServerName;
                            packageConnectionElement.Attributes.Append(packageConnectionServerName);

                            XmlAttribute packageConnectionAlertState = document.CreateAttribute("AlertState");
                            packageConnectionAlertState.Value = connection.AlertState.ToString();
                            packageConnectionElement.Attributes.Append(packageConnectionAlertState);

                            XmlAttribute packageConnectionAlertStatus = document.CreateAttribute("AlertStatus");
                            packageConnectionAlertStatus.Value = connection.AlertStatus.ToString();
                            packageConnectionElement.Attributes.Append(packageConnectionAlertStatus);

                            if (connection.QueueItem != null)
                            {
                                XmlElement queueIteElement = document.CreateElement("QueueItem");
                                packageConnectionElement.AppendChild(queueIteElement);

                                XmlAttribute queueItemId = document.CreateAttribute("Id");
                                queueItemId.Value = connection.QueueItemID.ToString();
                                queueIteElement.Attributes.Append(queueItemId);

                                XmlAttribute queueItemState = document.CreateAttribute("State");
                                queueItemState.Value = connection.QueueItemState.ToString();
                                queueIteElement.Attributes.Append(queueItemState);

                                XmlAttribute queueItemStatus = document.CreateAttribute("Status");
                                queueItemStatus.Value = connection.QueueItemStatus.ToString();
                                queueIteElement.Attributes.Append(queueItemStatus);

                                XmlAttribute queueItemStatusDate = document.CreateAttribute("StatusDate");
                                queueItemStatusDate.Value = connection.QueueItemStatusDate.ToString();
                                queueIteElement.Attributes.Append(queueItemStatusDate);
                            }
                        }

                        // PackageHistory is always written for a listed package, and it stays
                        // empty when the package has no history events.
                        XmlElement packageHistory = document.CreateElement("PackageHistory");
                        packageElement.AppendChild(packageHistory);

                        foreach(PackageHistoryEvent phe in package.PackageHistory)
                        {
                            XmlElement packageEventElement = document.CreateElement("Event");
                            packageHistory.AppendChild(packageEventElement);

                            XmlAttribute packageEventType = document.CreateAttribute("Type");
                            packageEventType.Value = phe.HistoryEventType.ToString();
                            packageEventElement.Attributes.Append(packageEventType);

                            XmlAttribute packageEventDate = document.CreateAttribute("HistoryEventDate");
                            packageEventDate.Value = phe.HistoryEventDate.ToString();
                            packageEventElement.Attributes.Append(packageEventDate);

                            // State-change events record the package state; waiting-for-transfer
                            // and complete-transfer events record the data state; other event types carry only
                            // the type and date.
                            if(phe.HistoryEventType == PackageHistoryEvent.EventType.StateChange)
                            {
                                XmlAttribute packageEventState = document.CreateAttribute("PackageState");
                                packageEventState.Value = phe.PackageState.ToString();
                                packageEventElement.Attributes.Append(packageEventState);
                            }
                            else if(phe.HistoryEventType == PackageHistoryEvent.EventType.WaitingForTransfer || phe.HistoryEventType == PackageHistoryEvent.EventType.CompleteTransfer)
                            {
                                XmlAttribute packageEventDataState = document.CreateAttribute("DataState");
                                packageEventDataState.Value = phe.DataState.ToString();
                                packageEventElement.Attributes.Append(packageEventDataState);
                            }
                        }
                    }
                }
            }
            // Save replaces any existing file at this path.
            document.Save(packageDataPath);

            return packageDataPath;
        }

        /// <summary>
        /// Does nothing when the zip is missing. The uploaded name joins the sanitized
        /// SupportTicket value, the year, month, day, hour and minute with no padding or separators
        /// (hour 9 and minute 5 give "95"), and the farm id.
        /// </summary>
        private void UploadZipToSupportSite(string path)
        {
            if (File.Exists(path))
            {
                DateTime dt = DateTime.Now;
                string fileName = _supportTicket + "_" + dt.Year + dt.Month + dt.Day + "_" + dt.Hour + dt.Minute + "_" + SPFarm.Local.Id.ToString() + ".zip";

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://ftp.support.example/" + fileName);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential("<FTP_USER>", "<FTP_PASSWORD>");

                // The whole zip is read into memory so that ContentLength can be set before the
                // request stream is opened.
                byte[] buffer = System.IO.File.ReadAllBytes(path);
                request.ContentLength = buffer.Length;

                // Upload errors are printed, not thrown, so Execute completes normally even when
                // the upload fails.
                try
                {
                    // Write the file to the request stream.
                    Stream stream = request.GetRequestStream();
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Close();
                    // Check the response.
                    FtpWebResponse resp = (FtpWebResponse)request.GetResponse();
                    System.Console.WriteLine(string.Format("Upload File Complete, status {0}", resp.StatusDescription));
                    resp.Close();
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine("File upload failed. " + ex.Message);
                }
            }
        }

        public virtual string PostExecuteStatus()
        {
            return string.Empty;
        }

        /// <summary>
        /// Not read within this class; DumpInfo writes its progress straight to the console.
        /// </summary>
        public IOutput Output
        {
            get;
            set;
        }
    }
}
