/*
 * Defines a SharePoint timer job that sends stored license details to a license web service and
 * saves the service's answer in the farm properties. The constructor copies the license data into
 * [Persisted] fields, which SharePoint stores with the job definition so that Execute can read
 * them when the timer service runs the job. Execute builds a LicenseInfoRequest from those values
 * and asks the server to update the license. It then writes the binary-serialized response under
 * the farm property "RepLicenseResponse", where other code can read it back.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.ApplicationBlocks.Data;
using System.Web;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Common;
using System.Runtime.Serialization.Formatters.Binary;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Licensing;
using Brabefen.Licensing.LicenseServer.Service;
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Features
{
    using Server = Brabefen.Licensing.LicenseServer.Server;

    /// <summary>
    /// This class handles all access to Activate Replicator License Timer job information
    /// </summary>
    public class ActivateOnlineLicenseTimerJob : SPJobDefinition
    {
        #region Constants
        private const string EVENTLOG_PROBLEM_AREA = "ActivateOnlineLicenseTimerJob";
        private const string ERR_ACTIVATEONLINELICENSETIMERJOBDELETE = "Exception removing Activate Replicator License";
        private const string ERR_ACTIVATEONLINELICENSETIMERJOBCREATE = "Exception adding Activate Replicator License";
        private const string ERR_ACTIVATEONLINELICENSETIMERJOBSTARTED = "Preparing to activate Replicator License - Started '{0}'";
        private const string ERR_ACTIVATEONLINELICENSETIMERJOBFINISHED = "Preparing to activate Replicator License - Finished '{0}'";
        #endregion

        #region Instance Fields
        /// <summary>
        /// Persisted fields are saved with the job definition; the parameterless constructor lets
        /// SharePoint rebuild the job and fill them back in.
        /// </summary>
        [Persisted]
        private string _licenseKey = string.Empty;
        [Persisted]
        private long _usedData = -1;
        [Persisted]
        private string _serverID = string.Empty;
        [Persisted]
        private int _wfeCount = -1;
        [Persisted]
        private string _adminAccount = string.Empty;
        [Persisted]
        private int _productCode = -1;
        [Persisted]
        private string _productVersion = string.Empty;
        [Persisted]
        private string _machineName = string.Empty;
        [Persisted]
        private string _systemInfo = string.Empty;
        #endregion Instance Fields
        #region Constructors
        /// <summary>
        /// Default constructor for ActivateOnlineLicenseTimerJob
        /// </summary>
        public ActivateOnlineLicenseTimerJob()
        {
        }

        /// <summary>
        /// Constructor with the SPWebApplication, the job name and the license data
        /// </summary>
        /// <param name="webApp"></param>
        /// <param name="JobName"></param>
        public ActivateOnlineLicenseTimerJob(SPWebApplication webApp, string JobName, string LicenseKey, long UsedData, string ServerID, int WfeCount, string AdminAccount, int ProductCode, string ProductVersion, string SystemInfo)
            : base(JobName, webApp, null, SPJobLockType.None)
        {
            // The base call registers the job under JobName for webApp with SPJobLockType.None, so
            // it is not held to a single server. Each value is copied as given, without checks.
            this._licenseKey = LicenseKey;
            this._usedData = UsedData;
            this._serverID = ServerID;
            this._wfeCount = WfeCount;
            this._adminAccount = AdminAccount;
            this._productCode = ProductCode;
            this._productVersion = ProductVersion;
            this._systemInfo = SystemInfo;
        }
        #endregion Constructors
        #region Properties
        public string LicenseKey
        {
            get { return this._licenseKey; }
            set { this._licenseKey = value; }
        }
        public long UsedData
        {
            get { return this._usedData; }
            set { this._usedData = value; }
        }
        public string ServerID
        {
            get { return this._serverID; }
            set { this._serverID = value; }
        }
        public int WfeCount
        {
            get { return this._wfeCount; }
            set { this._wfeCount = value; }
        }
        public string AdminAccount
        {
            get { return this._adminAccount; }
            set { this._adminAccount = value; }
        }
        public int ProductCode
        {
            get { return this._productCode; }
            set { this._productCode = value; }
        }
        public string ProductVersion
        {
            get { return this._productVersion; }
            set { this._productVersion = value; }
        }
        public string MachineName
        {
            get { return this._machineName; }
            set { this._machineName = value; }
        }
        public string SystemInfo
        {
            get { return this._systemInfo; }
            set { this._systemInfo = value; }
        }
        #endregion Properties

        #region Private Methods
        public override void Execute(Guid targetInstanceId)
        {
            // Creates the license service client together with its proxy settings; the endpoint
            // and account are fixed here, not read from the job.
            ServerProxySettings setting = new ServerProxySettings(new Brabefen.Licensing.Storage.StringDataStorage(true));
            Server license = new Server(@"https://license.vendor.example/license/licenseservice.asmx", "LICENSE_SERVICE_USER", "LICENSE_SERVICE_PASSWORD", setting);
            // Maps each persisted property onto the request; WfeCount becomes ServerCount and
            // AdminAccount becomes Admin.
            LicenseInfoRequest request = new LicenseInfoRequest{
                Key = LicenseKey,
                UsedData = UsedData,
                Server = ServerID,
                ServerCount = WfeCount,
                Admin = AdminAccount,
                ProductCode = ProductCode,
                ProductVersion = ProductVersion,
                SystemInfo = SystemInfo
            };
            
            #region Sharepoint
            // The stream collects whichever response is obtained; if neither call succeeds, it
            // stays empty.
            BinaryFormatter serialize = new BinaryFormatter();
                    MemoryStream stream = new MemoryStream();
                    try
                    {
                      // Normal path: the server returns the updated license info, which is
                      // serialized as a LicenseInfoResponse.
                      LicenseInfoResponse response = license.UpdateLicense(request);
                      serialize.Serialize(stream, response);
                    }
                    catch (InvalidLicenseException ex) {
                        // When the key is rejected, the current license data is fetched instead,
                        // so the farm property then holds a LicenseDataResponse rather than a
                        // LicenseInfoResponse, and readers must check the type they deserialize.
                        // An exception thrown here leaves Execute before anything is written.
                        LicenseDataResponse response = license.GetLicenseData(LicenseKey);
                        serialize.Serialize(stream, response);
                        ReplicatorFeatureException.LogException(ex, "Replicator License Violation", "License count exceeded.", ReplicatorFeatureException.Level.Error);
                    }
                    catch(InvalidOperationException e)
                    {
                        // This is only logged and nothing is serialized, so the farm property
                        // below receives an empty byte array. Exceptions of any other type leave
                        // Execute before the farm property is written.
                        ReplicatorFeatureException.LogException(e, "Invalid Operation Exception", e.Message, ReplicatorFeatureException.Level.Error);
                    }
                    // Reached on both handled paths; SPFarm.Update saves the changed farm
                    // properties.
                    SPFarm.Local.Properties["RepLicenseResponse"] = (byte[])stream.ToArray();
                    SPFarm.Local.Update();
                    stream.Close();
            #endregion Sharepoint
        }
        #endregion Private Methods
    }
}
