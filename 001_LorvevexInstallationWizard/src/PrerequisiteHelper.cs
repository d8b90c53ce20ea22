/*
 * Runs the installation wizard's prerequisite checks on a BackgroundWorker thread and reports each
 * one as a status-grid row. CheckPrerequisites calls AddRowToList to report a new pending row,
 * runs one check helper, then calls UpdateRowStatus on that same row object to report its pass,
 * warning or fail result. Both calls go through ReportProgress with the row as user state, so the
 * progress handler receives the same instance twice. Checks that read the SharePoint farm or SQL
 * Server run inside an Impersonator built from the supplied credentials, which is reverted in a
 * finally block. If SharePoint is not detected, checking stops after the first row, and the
 * administrator check decides whether the farm-level checks run or only show an
 * insufficient-permissions warning.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ComponentModel;
using System.ServiceProcess;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data.SqlClient;

using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using System.Management;
using System.DirectoryServices;
using Brabefen.Replicator.Utilities;
using System.Reflection;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// Holds only static methods and no fields, so every check reads service, registry, file, farm
    /// and database state again on each call.
    /// </summary>
    public class PrerequisiteHelper
    {
        #region Public Methods
        /// <summary>
        /// Must run where the worker reports progress, because every row is reported through
        /// ReportProgress, which throws when WorkerReportsProgress is off. userName and password
        /// are used only to impersonate around farm and SQL access. Nothing is returned; the
        /// outcome exists only in the rows reported to the worker.
        /// </summary>
        public static void CheckPrerequisites(BackgroundWorker backgroundWorker, string userName, string password)
        {
            // Check if sharepoint is installed
            StatusGridRow row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SHAREPOINT_INSTALLED_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);
            // Starts as false so that any exception during detection is counted as SharePoint not
            // being installed.
            Boolean installed = false;

            try
            {
                installed = IsSharepointInstalled(userName, password);
            }
            catch
            {
                installed = false;
            }

            // Returning here adds no further rows, so the grid shows only this failed SharePoint
            // row.
            if (!installed)
            {
                UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_SHAREPOINT_INSTALLED_FAILED"), backgroundWorker);
                return;
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);

                // Check if User is an admin
                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_USER_HAS_ADMINISTRATIVE_RIGHTS_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);
                // Stays false when the role check throws, so the four farm checks below then
                // report the insufficient-permissions warning instead of running.
                Boolean isAdmin = false;

                try
                {
                    // Tests the process's own Windows identity, not the userName passed in;
                    // impersonation is not active at this point.
                    if (IsCurrentUserAdmin())
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                        isAdmin = true;
                    }
                    else
                    {
                        UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_USER_HAS_ADMINSITRATIVE_RIGHTS_FAIL"), backgroundWorker);
                    }
                }
                catch
                {
                    UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_ERR_ACCESSING_SP_SQL"), backgroundWorker);
                }

                // Check if SQL Version meets Sharepoint Req
                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_CONFIG_DB_SQL_VER_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

                if (isAdmin)
                {
                    // IsSQLSupportedVersion adds its own rows, one per content database server,
                    // before this row is updated, so those rows appear below this still-pending
                    // row.
                    if (IsSQLSupportedVersion(userName, password, backgroundWorker))
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                    else
                    {
                        UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_SP_CONFIG_DB_SQL_VER_FAIL"), backgroundWorker);
                    }
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_CHECK_INSUF_PERMS"), backgroundWorker);
                }


                // Check that the Replicator database is upgradeable
                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_REP_CONFIG_DB_VER_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

                if (isAdmin)
                {
                    // Runs under the process identity, because no impersonation is set up around
                    // this call.
                    if (IsDatabaseUpgradeable())
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                    else
                    {
                        UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_REP_CONFIG_DB_VER_CHECK_FAIL"), backgroundWorker);
                    }
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_CHECK_INSUF_PERMS"), backgroundWorker);
                }

                // Check SP Web Application (Post Config w/ Pre SP2010 list migration is only valid with this enabled Web Frontend)
                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_WEB_APPLICATION_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

                if (isAdmin)
                {
                    if (IsWebFrontEnd(userName, password, backgroundWorker))
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                    else
                    {
                        UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_SP_WEB_APPLICATION_CHECK_FAIL"), backgroundWorker);
                    }
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_CHECK_INSUF_PERMS"), backgroundWorker);
                }

                // Check that SharePoint Web Application physical file locations
                //  match up with their corresponding locations in IIS
                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_IIS_PHYS_PATH_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

                if (isAdmin)
                {
                    Boolean PhysicalPathsMatch = false;
                    try
                    {
                        // Exceptions from DoesSPMatchIIS, including those rethrown from the IIS
                        // directory lookup, land in the catch below, where only the message is
                        // logged.
                        PhysicalPathsMatch = DoesSPMatchIIS(userName, password);
                        if (PhysicalPathsMatch)
                        {
                            UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                        }
                        else
                        {
                            // A path mismatch is reported as a warning, not a failure.
                            UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SP_IIS_PHYS_PATH_CHECK_FAIL"), backgroundWorker);
                        }
                    }
                    catch (Exception ex)
                    {
                        UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SP_IIS_PHYS_PATH_CHECK_FAIL_EX"), backgroundWorker);
                        EventLogHelper lh = new EventLogHelper();
                        lh.LogError(ex.Message);
                    }
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_CHECK_INSUF_PERMS"), backgroundWorker);
                }
            }


            // Check if BITS Service Enabled
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_BITS_SVC_ENABLED_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            // From here on every check runs whether or not the user is an administrator; only a
            // missing SharePoint install skips them.
            if (IsBITSRunning())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_BITS_SVC_ENABLED_CHECK_FAIL"), backgroundWorker);
            }


            // Check minimum BITS Version to support 2GB files
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_BITS_SVC_VER_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            if (IsBITSVersionSupported())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_BITS_SVC_VER_CHECK_FAIL"), backgroundWorker);
            }


            // Check that there is 5 GB free disk space so Replicator doesn't run out of local storage
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_FREE_SPACE_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            // The threshold and the drive being checked are set inside IsThereFreeDiskSpace.
            if (IsThereFreeDiskSpace())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_FREE_SPACE_CHECK_FAIL"), backgroundWorker);
            }


            // Check that RDC is installed (for source side configuration)
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_RDC_INSTALLED_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            if (IsRDCInstalled())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_RDC_INSTALLED_WARN"), backgroundWorker);
            }


            // Check that the correct framework version is installed
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_DOT_NET_VER_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            if (IsFrameworkCorrectVersion())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_DOT_NET_VER_CHECK_WARN"), backgroundWorker);
            }


            // Check that SP2007 Admin Service is running
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_ADMINISTRATION_SVC_RUNNING_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            if (IsAdministrationServiceRunning())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SP_ADMINISTRATION_SVC_RUNNING_WARN"), backgroundWorker);
            }


            // Check that SP2007 Timer Service is running
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_TIMER_SVC_RUNNING_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            if (IsTimerServiceRunning())
            {
                UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SP_TIMER_SVC_RUNNING_WARN"), backgroundWorker);
            }


            // Check that SQL server has at least 4GB of free disk space
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SQL_SERVER_DISK_SPACE_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            // Sets this row's final status itself and catches its own errors, so nothing from this
            // check reaches the caller.
            DoesSQLServerHaveDiskSpace(row, backgroundWorker, userName, password);


            // Check if previous replicator wss solutions exist
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_EXISTING_SOLUTIONS_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            // One instance serves all the solution and feature queries of this check.
            Replicator.Replicator replicator = new Replicator.Replicator();

            try
            {
                // Not deployable gives Fail. If deployable, existing solutions give Pass. If there
                // are no solutions but features remain, Pass comes only when removing those
                // features succeeds. With neither solutions nor features, the result is Pass.
                if (replicator.WSSSolutionsDeployable())
                {
                    if (replicator.WSSSolutionsExist())
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                    else if (replicator.ReplicatorFeaturesExist())
                    {
                        // If for some reason the solutions aren't there, but the features are then try to remove the features
                        // so that deployment of the solutions will work... 
                        if (replicator.RemoveReplicatorFeaturesFromSP())
                        {
                            UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                        }
                        else
                        {
                            UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_EXISTING_SOLUTIONS_CHECK_FAIL_FEATURES_EXIST"), backgroundWorker);
                        }
                    }
                    else
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_PREREQ_EXISTING_SOLUTIONS_CHECK_FAIL_SOLUTIONS_EXIST"), backgroundWorker);
                }        
            }
            catch (Exception ex)
            {
                // Any exception in the solution check becomes a warning, and the same localized
                // text plus the exception message is written to the event log.
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_EXISTING_SOLUTIONS_CHECK_FAIL_UNABLE_TO_CHECK"), backgroundWorker);
                EventLogHelper lh = new EventLogHelper();
                lh.LogError(ResourceText.GetString("CFG_WZRD_PREREQ_EXISTING_SOLUTIONS_CHECK_FAIL_UNABLE_TO_CHECK") + " " + ex.Message);
            }

            // Check that SP Schema Version matches Config wizard Schema version
            row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_SCHEMA_MATCH_VER_CHECK_STATUS"), String.Empty, StatusImage.NewRow, backgroundWorker);

            Boolean schemasMatch = false;
            Impersonator impersonator = new Impersonator(userName, password);
            impersonator.ImpersonateUser();

            try
            {
                Replicator.Replicator replicator1 = new Replicator.Replicator();
                // The schema comparison runs while the supplied account is impersonated.
                schemasMatch = replicator1.DoSPContentSchemasMatchSPVersion(false);

                if (schemasMatch)
                {
                    UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SP_SCHEMA_MATCH_VER_CHECK_FAIL"), backgroundWorker);
                }
            }
            catch (Exception ex)
            {
                UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SCHEMA_CHECK_FAIL_UNABLE_TO_CHECK"), backgroundWorker);
                EventLogHelper lh = new EventLogHelper();
                lh.LogError(ResourceText.GetString("CFG_WZRD_PREREQ_SCHEMA_CHECK_FAIL_UNABLE_TO_CHECK") + " " + ex.Message);
            }
            finally
            {
                // Reverting in finally means the checks after this one run under the process
                // identity again, whether or not the comparison threw.
                impersonator.RevertToPreviousIdentity();
            }

            // Only runs when the detected major version is not WSS30. The helper type is loaded by
            // reflection from the assembly that WSSVersionHelper returns.
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                // Check for errors in the SP Health Analyzer
                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_HEALTH_ANALYZER_ERRORS"), String.Empty, StatusImage.NewRow, backgroundWorker);

                Boolean healthAnalyzerClean = false;

                Assembly assembly = WSSVersionHelper.GetAssembly();
                // throwOnError is false and ignoreCase is true, so a missing type yields null
                // rather than an exception here.
                Type helperType = assembly.GetType("Brabefen.Replicator.WSS40.ConfigWizardPrereqHelper", false, true);

                // Invokes a static non-public method with no target instance and no arguments,
                // then unboxes the result as a Boolean.
                healthAnalyzerClean = (Boolean)WSSVersionHelper.CallMethod(null, helperType, "IsSPHealthAnalyzerClean", BindingFlags.Static | BindingFlags.NonPublic, null);

                if (healthAnalyzerClean)
                {
                    UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                }
                else
                {
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_WARNING_SP_HEALTH_ANALYZER_ERRORS"), backgroundWorker);
                }

                row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_DOCUMENT_ID_FEATURE_ENABLED_CHECK"), String.Empty, StatusImage.NewRow, backgroundWorker);
                
                try
                {
                    // Here the variable holds whether the feature is enabled in any site, so the
                    // sense is inverted: true gives a warning and false gives Pass.
                    healthAnalyzerClean = (Boolean)WSSVersionHelper.CallMethod(null, helperType, "IsDocumentIdFeatureEnabledInAnySite", BindingFlags.Static | BindingFlags.NonPublic, new object[] { userName, password });
                
                    if (healthAnalyzerClean)
                    {
                        UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_DOCUMENT_ID_FEATURE_ENABLED"), backgroundWorker);
                    }
                    else
                    {
                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                }
                catch (Exception ex)
                {
                    // A failure to run the feature check gives a warning, and the exception
                    // message is logged with the localized text.
                    UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_DOC_ID_CHECK_UNABLE_TO_CHECK"), backgroundWorker);
                    EventLogHelper lh = new EventLogHelper();
                    lh.LogError(ResourceText.GetString("CFG_WZRD_PREREQ_DOC_ID_CHECK_UNABLE_TO_CHECK") + " " + ex.Message);
                }
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Looks up the physical file of the farm's configuration database in sys.master_files and
        /// reduces it to a drive letter. It then reads that drive's free space from xp_fixeddrives
        /// and sets the given row. Every failure path ends in a warning rather than a fail.
        /// </summary>
        private static void DoesSQLServerHaveDiskSpace(StatusGridRow status, BackgroundWorker backgroundWorker, string userName, string password)
        {
            Impersonator impersonator = new Impersonator(userName, password);
            impersonator.ImpersonateUser();

            SqlConnection connection = null;
            try
            {
                SPGlobalAdmin admin = new SPGlobalAdmin();
                SPConfigDatabase database = admin.ConfigDatabase;

                // Integrated security here authenticates as the impersonated account, because
                // impersonation is already active.
                connection = new SqlConnection("Data Source=" + database.Server + ";Initial Catalog=" + database.Name + ";Integrated Security=SSPI");

                // Find the file location of their config database
                string cmdText = "select name, physical_name as current_file_location from sys.master_files";
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.Connection.Open();
                SqlDataReader reader = cmd.ExecuteReader();

                string fileLocation = string.Empty;

                // Compares the logical file name with the database name case-insensitively and
                // keeps the first match. If nothing matches, fileLocation stays empty.
                while (reader.Read())
                {
                    if (reader[0].ToString().ToLower() == database.Name.ToLower())
                    {
                        fileLocation = reader[1].ToString();
                        break;
                    }
                }

                reader.Close();

                // Find the free spaces on the drives
                string driversCmdText = "exec [" + database.Name.Replace("]", "]]") + "]..xp_fixeddrives";
                cmd.CommandText = driversCmdText;
                reader = cmd.ExecuteReader();

                Int64 bytesFree = 0;

                // For example, "D:\SQLData\Config.mdf" gives the root "D:\" and then "D". An empty
                // fileLocation makes this step throw, and the catch turns that into the exception
                // warning.
                string sqlDataDrive = Path.GetPathRoot(fileLocation);
                sqlDataDrive = sqlDataDrive.Substring(0, 1);

                while (reader.Read())
                {
                    if (reader[0].ToString().ToLower() == sqlDataDrive.ToLower())
                    {
                        // xp_fixeddrives reports each drive letter with its free space in
                        // megabytes, and that second column is what is read here.
                        bytesFree = Convert.ToInt64(reader[1]);
                        break;
                    }
                }

                reader.Close();

                // Zero also covers a drive letter that xp_fixeddrives did not list, because
                // bytesFree keeps its initial value.
                if (bytesFree == 0)
                {
                    UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SQL_SERVER_DISK_SPACE_CHECK_WARN_0"), backgroundWorker);
                }
                else if (bytesFree > 0 && bytesFree < 4000)
                {
                    // With megabyte values, 3500 gives this warning, while 4000 or more falls
                    // through to Pass.
                    UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SQL_SERVER_DISK_SPACE_CHECK_WARN_LESS_THAN_MIN"), backgroundWorker);
                }
                else
                {
                    UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                }
            }
            catch
            {
                UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SQL_SERVER_DISK_SPACE_CHECK_EX"), backgroundWorker);
            }
            finally
            {
                // The connection is closed and impersonation reverted on both the success and the
                // exception paths.
                if (connection != null)
                {
                    connection.Close();
                }

                impersonator.RevertToPreviousIdentity();
            }
        }

        /// <summary>
        /// Tries SPAdminV4 first, then SPAdmin. A service that is not installed makes reading
        /// Status throw, and only that throw moves on to the second name. An installed SPAdminV4
        /// that is not running returns false at once.
        /// </summary>
        private static Boolean IsAdministrationServiceRunning()
        {
            try
            {
                ServiceController controller = new ServiceController("SPAdminV4");

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                return false;
            }
            catch { }

            try
            {
                ServiceController controller = new ServiceController("SPAdmin");

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                return false;
            }
            catch { }

            return false;

        }

        /// <summary>
        /// Same pattern as the administration check: SPTimerV4 is tried first, and SPTimerV3 is
        /// tried only when reading the first service's status throws.
        /// </summary>
        private static Boolean IsTimerServiceRunning()
        {
            try
            {
                ServiceController controller = new ServiceController("SPTimerV4");

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                return false;
            }
            catch { }

            try
            {
                ServiceController controller = new ServiceController("SPTimerV3");

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                return false;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reads the last subkey name the registry returns under NDP and drops its first character.
        /// It passes at 3 or higher; below that, it passes only with a service pack value of 1 or
        /// more.
        /// </summary>
        private static Boolean IsFrameworkCorrectVersion()
        {
            RegistryKey installedVersions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
            string[] versionNames = installedVersions.GetSubKeyNames();
            // For example, "v4.0.30319" becomes "4.0.30319".
            string frameworkVersion = versionNames[versionNames.Length - 1].Remove(0, 1);

            // A dot past index 1 means a third part exists. "4.0.30319" is rebuilt as "4.030319",
            // while "3.5" is left unchanged, so the value can be parsed as one number.
            if (frameworkVersion.LastIndexOf(".") > 1)
            {
                string[] split = frameworkVersion.Split('.');
                frameworkVersion = split[0] + "." + split[1] + split[2];
            }

            // The invariant culture makes '.' the decimal separator whatever the machine's
            // regional settings are.
            Double frameworkNumber = Convert.ToDouble(frameworkVersion, CultureInfo.InvariantCulture);

            if (frameworkNumber >= 3)
            {
                return true;
            }

            // For example, "2.050727" is below 3, so its key's SP value decides. A missing SP
            // value defaults to 0 and fails.
            Int32 servicePackNumber = Convert.ToInt32(installedVersions.OpenSubKey(versionNames[versionNames.Length - 1]).GetValue("SP", 0));

            if (servicePackNumber >= 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads qmgr.dll from the system directory and from its Bits subfolder and keeps the
        /// higher version. The check passes at version 6.7 or above, so 7.5 passes and 6.6 fails.
        /// </summary>
        private static Boolean IsBITSVersionSupported()
        {
            FileVersionInfo fileVersion = null;
            if (File.Exists(Environment.SystemDirectory + "\\qmgr.dll"))
            {
                fileVersion = FileVersionInfo.GetVersionInfo(Environment.SystemDirectory + "\\qmgr.dll");
            }

            if (File.Exists(Environment.SystemDirectory + "\\Bits\\qmgr.dll"))
            {
                FileVersionInfo fileVersion2 = FileVersionInfo.GetVersionInfo(Environment.SystemDirectory + "\\Bits\\qmgr.dll");
                // Compares the major part first and uses the minor part only to break a tie; the
                // build number is not considered.
                if (fileVersion2.FileMajorPart > fileVersion.FileMajorPart || (fileVersion2.FileMajorPart == fileVersion.FileMajorPart && fileVersion2.FileMinorPart > fileVersion.FileMinorPart))
                {
                    fileVersion = fileVersion2;
                }
            }

            if (fileVersion.FileMajorPart > 6 || (fileVersion.FileMajorPart == 6 && fileVersion.FileMinorPart >= 7))
            {
                return true;
            }

            return false;
        }

        private static Boolean IsRDCInstalled()
        {
            Replicator.Replicator replicator = new Replicator.Replicator();

            // A zero RDCVersion is treated as not installed, and any other value counts as
            // installed.
            if (replicator.RDCVersion == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks every web application of every web service in the local farm except the central
        /// administration one. It compares the default zone's file path with the Path of the
        /// matching IIS site root, ignoring case. Any mismatch gives false. Applications with no
        /// matching IIS site are skipped and do not fail the check.
        /// </summary>
        private static Boolean DoesSPMatchIIS(string userName, string password)
        {
            SPServiceCollection services = SPFarm.Local.Services;
            Boolean supported = true;

            foreach (SPService service in services)
            {
                if (service is SPWebService)
                {
                    SPWebService webservice = (SPWebService)service;
                    foreach (SPWebApplication webApplication in webservice.WebApplications)
                    {
                        if (!webApplication.IsAdministrationWebApplication)
                        {
                            string sharePointPath = webApplication.IisSettings[SPUrlZone.Default].Path.ToString();
                            // The IIS site is found by comparing the web application's display
                            // name with the site's ServerComment.
                            DirectoryEntry directory = getDirectoryEntry(Environment.MachineName, webApplication.DisplayName);
                            if (directory != null)
                            {
                                if (directory.Properties != null)
                                {
                                    if (directory.Properties["Path"] != null)
                                    {
                                        string iisPath = (string)directory.Properties["Path"].Value;

                                        if (sharePointPath.ToLower() != iisPath.ToLower())
                                        {
                                            supported = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return supported;
        }

        /// <summary>
        /// Lists the IIsWebServer children under the server's W3SVC node and takes the first whose
        /// ServerComment equals the display name exactly, including case. It returns that site's
        /// Root entry, or null when no site matches. Exceptions are passed on to the caller.
        /// </summary>
        private static DirectoryEntry getDirectoryEntry(string server, string webAppDisplayName)
        {
            DirectoryEntry directoryEntry = null;
            int instance = 0;

            try
            {
                DirectoryEntry root = new DirectoryEntry("IIS://" + server + "/W3SVC");
                foreach (DirectoryEntry child in root.Children)
                {
                    if (child.SchemaClassName == "IIsWebServer")
                    {
                        string serverComment = child.Properties["ServerComment"][0].ToString();
                        if (serverComment == webAppDisplayName)
                        {
                            // Site nodes under W3SVC are named by their numeric site ID, which is
                            // used to build the Root path below.
                            instance = Convert.ToInt32(child.Name);
                            break;
                        }
                    }
                }

                // An instance of 0 means no site matched, so null is returned.
                if (instance > 0)
                {
                    directoryEntry = new DirectoryEntry("IIS://" + server + "/W3SVC/" + instance + "/Root");
                }

                return directoryEntry;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static Boolean IsThereFreeDiskSpace()
        {
            try
            {
                // Measures the drive holding the Windows system directory, not the drive where the
                // product is installed.
                string pathRoot = Path.GetPathRoot(Environment.SystemDirectory);
                DriveInfo drive = new DriveInfo(pathRoot);

                // Need at least 5GB ( 5,000,000,000 bytes)
                if (drive.AvailableFreeSpace < 5000000000)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Any error while reading the drive is reported as enough space, so this check
                // cannot block on its own failure.
                return true;
            }
        }

        /// <summary>
        /// Reports not upgradeable only when the configuration database exists and its
        /// SchemaVersion is lower than Version. For example, 5 against 6 gives false, and equal
        /// values or a missing database give true.
        /// </summary>
        public static Boolean IsDatabaseUpgradeable()
        {
            Boolean result = false;
            Replicator.Replicator replicator = new Replicator.Replicator();

            if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
            {
                if (replicator.ReplicatorConnection.ReplicatorConfigDatabase.SchemaVersion < replicator.ReplicatorConnection.ReplicatorConfigDatabase.Version)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Changes the existing row in place and reports it again with progress 0, so the
        /// ProgressChanged handler receives the instance first reported by AddRowToList.
        /// </summary>
        private static void UpdateRowStatus(StatusGridRow status, StatusImage statusImage, string message, BackgroundWorker backgroundWorker)
        {
            status.Message = message;
            // The StatusImage enum value is stored as an Int16 code on the row.
            status.StatusImage = Convert.ToInt16(statusImage);
            backgroundWorker.ReportProgress(0, status);
        }

        /// <summary>
        /// Creates and reports a row that has only its check text and initial image. The caller
        /// keeps the returned instance to pass to UpdateRowStatus later.
        /// </summary>
        private static StatusGridRow AddRowToList(string action, string message, StatusImage statusImage, BackgroundWorker backgroundWorker)
        {
            StatusGridRow row = new StatusGridRow();
            row.CheckToPerform = action;
            row.StatusImage = Convert.ToInt16(statusImage);
            row.Message = message;

            // Add to list
            backgroundWorker.ReportProgress(0, row);

            return row;
        }

        private static Boolean IsBITSRunning()
        {
            // Queries WMI for the service named BITS and returns false only when its StartMode is
            // "Disabled" or the query throws. A stopped but manual service, or no matching service
            // at all, gives true.
            string query = string.Format("SELECT * FROM Win32_Service WHERE Name = 'BITS'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
         
            if (searcher == null)
            {
                return false;
            }

            try
            {
                ManagementObjectCollection collection = searcher.Get();
                foreach (ManagementObject service in collection)
                {
                    if (Convert.ToString(service.GetPropertyValue("StartMode")) == "Disabled")
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Treats SharePoint as installed unless reading the local farm throws
        /// FileNotFoundException under the supplied account. Other exceptions pass to the caller,
        /// which also counts them as not installed.
        /// </summary>
        private static Boolean IsSharepointInstalled(string userName, string password)
        {
            Boolean installed = true;

            Impersonator impersonator = new Impersonator(userName, password);
            impersonator.ImpersonateUser();
            try
            { 
                // The value is not used; reading SPFarm.Local is the test itself.
                SPFarm localFarm = SPFarm.Local; 
            }
            catch (FileNotFoundException)
            {
                installed = false;
            }
            finally
            {
                impersonator.RevertToPreviousIdentity();
            }

            return installed;
        }

        /// <summary>
        /// True only when the current process token belongs to the built-in Administrators role. A
        /// failure of the role query counts as not an administrator.
        /// </summary>
        private static Boolean IsCurrentUserAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                try
                {
                    if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Opens one connection per distinct content database server across all web applications.
        /// Each non-administration application adds a row that passes or warns. The return value
        /// depends only on the central administration application's connections and on outer
        /// exceptions, so a failed content server yields a warning, not false.
        /// </summary>
        private static Boolean IsSQLSupportedVersion(string userName, string password, BackgroundWorker backgroundWorker)
        {
            Boolean supported = true;

            Impersonator impersonator = new Impersonator(userName, password);
            impersonator.ImpersonateUser();

            try
            {
            SPServiceCollection services = SPFarm.Local.Services;
            List<string> attemptedConnections = new List<string>();
            foreach (SPService service in services)
            {
                if (service is SPWebService)
                {
                    SPWebService webservice = (SPWebService)service;
                    foreach (SPWebApplication webApplication in webservice.WebApplications)
                    {
                        foreach (SPContentDatabase database in webApplication.ContentDatabases)
                        {
                            // Servers are tracked by exact name, so only the first database met on
                            // each server is tried. A server first reached through a normal
                            // application is not tried again for central administration.
                            if (!attemptedConnections.Contains(database.Server))
                            {
                                SqlConnection connection = new SqlConnection("Data Source=" + database.Server + ";Initial Catalog=" + database.Name + ";Integrated Security=SSPI");

                                StatusGridRow row = null;

                                if (!webApplication.IsAdministrationWebApplication)
                                {
                                    // Only non-administration applications get a row, with the
                                    // server name passed as a format argument to the localized
                                    // text. For central administration, row stays null and is
                                    // never updated.
                                    row = AddRowToList(ResourceText.GetString("CFG_WZRD_PREREQ_SP_CONTENT_DB_CHECK_STATUS", database.Server), string.Empty, StatusImage.NewRow, backgroundWorker);
                                }

                                try
                                {
                                    connection.Open();

                                    if (webApplication.IsAdministrationWebApplication)
                                    {
                                        supported = true;
                                    }
                                    else
                                    {
                                        UpdateRowStatus(row, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    EventLogHelper eventLog = new EventLogHelper();
                                    eventLog.LogError(ResourceText.GetString("CFG_WZRD_PREREQ_SP_CONTENT_DB_CHECK_FAIL_EX", connection.ConnectionString, ex.ToString()));

                                    if (webApplication.IsAdministrationWebApplication)
                                    {
                                        // A central administration connection that cannot be
                                        // opened is the only failure that makes the method return
                                        // false, apart from exceptions caught by the outer
                                        // handler.
                                        supported = false;
                                    }
                                    else
                                    {
                                        UpdateRowStatus(row, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_PREREQ_SP_CONTENT_DB_CHECK_WARN"), backgroundWorker);
                                    }
                                }
                                finally
                                {
                                    // The server is recorded in finally, so a server that failed
                                    // to connect is not retried for later databases.
                                    attemptedConnections.Add(database.Server);
                                }
                            }
                        }
                    }
                }
            }

            }
            catch (Exception ex)
            {
                // An exception while walking the farm also makes the check fail, and its message
                // is logged.
                supported = false;
                EventLogHelper lh = new EventLogHelper();
                lh.LogError(ex.Message);
            }
            finally
            {
                impersonator.RevertToPreviousIdentity();
            }

            return supported;
        }

        /// <summary>
        /// True only when the local content web service instance reports Online under the supplied
        /// account. Any exception, including a missing local instance, leaves the result false.
        /// </summary>
        private static Boolean IsWebFrontEnd(string userName, string password, BackgroundWorker backgroundWorker)
        {
            Boolean isWebFrontEnd = false;

            Impersonator impersonator = new Impersonator(userName, password);
            impersonator.ImpersonateUser();

            try
            {
                SPWebServiceInstance instance = SPWebServiceInstance.LocalContent;

                if (instance.Status == Microsoft.SharePoint.Administration.SPObjectStatus.Online)
                {
                    isWebFrontEnd = true;
                }
            }
            catch
            { }
            finally
            {
                impersonator.RevertToPreviousIdentity();
            }


            return isWebFrontEnd;
        }
        #endregion
    }
}
