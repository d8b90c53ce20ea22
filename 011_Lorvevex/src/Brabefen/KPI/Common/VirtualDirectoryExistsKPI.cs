/*
 * Looks for a virtual directory under one IIS web site through the IIS metabase ADSI provider on
 * ServerName. Evaluate first scans the W3SVC node for the site whose ServerComment equals
 * WebApplicationName, to learn its numeric name. It then asks whether the path below that site's
 * Root exists. No matching site or no such path yields Fail, and any exception, such as an
 * unreachable server, yields Fail with its message.
 */
using System;
using System.DirectoryServices;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks that a virtual directory exists under the IIS web site (named by its server comment,
    /// the web application's name) on ServerName: passes when IIS holds the path, fails otherwise.
    /// </summary>
    [Serializable]
    public class VirtualDirectoryExistsKPI : KPIBase, IVirtualDirectoryConfigurationKPI
    {
        #region Fields
        private string _serverName = string.Empty;
        private string _webApplicationName = string.Empty;
        private string _virtualDirectoryPath = string.Empty;
        #endregion Fields

        #region Constructors
        public VirtualDirectoryExistsKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        [ExportSettings]
        public string WebApplicationName
        {
            get { return _webApplicationName; }
            set { _webApplicationName = value; }
        }

        /// <summary>
        /// The path below the site's root, for example "_layouts/Lorvevex/Replicator/Export".
        /// </summary>
        [ExportSettings]
        public string VirtualDirectoryPath
        {
            get { return _virtualDirectoryPath; }
            set { _virtualDirectoryPath = value; }
        }
        #endregion Public Properties

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo;

                try
                {
                    // siteNumber stays null when no site matches. The existence probe below is
                    // then skipped and the check fails without an exception.
                    string siteNumber = null;
                    using (DirectoryEntry w3svc = new DirectoryEntry("IIS://" + this.ServerName + "/W3SVC"))
                    {
                        // The loop has no break, so if several sites carry the same ServerComment,
                        // the last one enumerated is used. The comparison is case-sensitive.
                        foreach (DirectoryEntry site in w3svc.Children)
                        {
                            // Only IIsWebServer children are sites. The && stops other children of
                            // W3SVC before their ServerComment is read.
                            if (site.SchemaClassName == "IIsWebServer" && site.Properties["ServerComment"][0].ToString() == this.WebApplicationName)
                                siteNumber = site.Name;
                        }
                    }

                    if (siteNumber != null && DirectoryEntry.Exists("IIS://" + this.ServerName + "/W3SVC/" + siteNumber + "/Root/" + this.VirtualDirectoryPath.Trim('/')))
                    {
                        _KPIStatus = KPIStatus.Pass;
                        additionalInfo = string.Format("The virtual directory {0} exists in {1} on {2}.", this.VirtualDirectoryPath, this.WebApplicationName, this.ServerName);
                    }
                    else
                    {
                        _KPIStatus = KPIStatus.Fail;
                        additionalInfo = string.Format("The virtual directory {0} does not exist in {1} on {2}.", this.VirtualDirectoryPath, this.WebApplicationName, this.ServerName);
                    }
                }
                catch (Exception x)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The virtual directories of {0} on {1} could not be read: {2}", this.WebApplicationName, this.ServerName, x.Message);
                }

                // internalEvaluate runs after _KPIStatus is set, and Status is read only
                // afterwards, for the result.
                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods
    }
}
