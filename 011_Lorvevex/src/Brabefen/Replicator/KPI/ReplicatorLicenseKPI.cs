/*
 * Reports the Replicator product license as a KPI. The license data comes from a freshly created
 * Replicator instance. When the base evaluation ends in any status other than Pass, the result's
 * private "_informationURL" field is set through reflection. It then points at the Replicator
 * About page in Central Administration, with the page folder chosen by the SharePoint major
 * version. Resolve offers no remediation.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Brabefen.Licensing;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Licensing.LicenseServer.Service;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.KPI.Common;
using Brabefen.KPI.Resultant;
using System.Reflection;

namespace Brabefen.Replicator.KPI
{
    [Serializable()]
    public class ReplicatorLicenseKPI : LicenseKPI
    {
        #region Constant Variables
        #endregion

        #region Constructors

        public ReplicatorLicenseKPI() : base()
        {
            this._name = ResourceText.GetString("REPLICATOR_LICENSE_KPI_NAME");
            this._description = ResourceText.GetString("REPLICATOR_LICENSE_KPI_DESC");
        }

        #endregion

        #region Instance Variables
        #endregion

        #region Properties

        protected override LicenseInfo LicenseInfo
        {
            get
            {
                LicenseInfo li = new LicenseInfo();
                // Each read of this property builds a new Replicator and copies four license
                // values into a new LicenseInfo, so nothing is cached between reads.
                ReplicatorLicense rLicense = (new Lorvevex.Replicator.Replicator()).License;
                li.Status = rLicense.LicenseStatus;
                li.Type = rLicense.LicenseTerm;
                li.LicenseExpiration = rLicense.LicenseExpiration;
                li.MaintenanceExpiration = rLicense.MaintenanceExpiration;
                return li;
            }
        }

        #endregion

        #region Override Methods

        public override Brabefen.KPI.Resultant.IKPIResultant Evaluate(Predicate<Brabefen.KPI.IKPI> shouldEvaluate)
        {
            // The base class produces the whole result; this override only replaces the
            // information link on non-passing results.
            IKPIResultant kpiresult = base.Evaluate(shouldEvaluate);

            if (kpiresult.Status != Brabefen.KPI.KPIStatus.Pass)
            {
                // The field is looked up by name on the runtime type of the result. If that type
                // has no non-public instance field of this name, fi is null and the result is
                // returned as the base produced it.
                FieldInfo fi = kpiresult.GetType().GetField("_informationURL", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null)
                {
                    SPAdministrationWebApplication administration = SPAdministrationWebApplication.Local;
                    // The page path is appended to the text of this URI with no separator, so the
                    // link depends on that text ending in "/".
                    Uri url = administration.GetResponseUri(SPUrlZone.Default);
                    string aboutPageUrl = null;
                    // Every version other than WSS30 gets the WSS40 page, not just version 4.
                    if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                    {
                        aboutPageUrl = url + "_admin/Lorvevex/Replicator/WSS40/About.aspx";
                    }
                    else
                    {
                        aboutPageUrl = url + "_admin/Lorvevex/Replicator/WSS30/About.aspx";
                    }
                    fi.SetValue(kpiresult, aboutPageUrl);
                }
            }

            return kpiresult;
        }

        /// <summary>
        /// Empty, so calling Resolve changes nothing for this KPI.
        /// </summary>
        public override void Resolve()
        {
        }

        #endregion

        #region Methods
        #endregion

        #region Event Handlers
        #endregion
    }
}
