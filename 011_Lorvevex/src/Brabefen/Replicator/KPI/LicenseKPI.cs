using System;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.Licensing.LicenseServer.Service;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks a licence: a licence that is not OK or whose end date (the licence's or its
    /// maintenance's, by LicenseEvaluationMode) has passed fails; one that ends within
    /// ExpirationWindow days warns; otherwise it passes. Subclasses say which licence to read.
    /// </summary>
    [Serializable]
    public abstract class LicenseKPI : KPIBase, ILicenseConfigurationKPI
    {
        #region Fields
        private LicenseMode _licenseEvaluationMode = LicenseMode.LicenseExpiry;
        private int _expirationWindow = 0;
        #endregion Fields

        #region Constructors
        public LicenseKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public LicenseMode LicenseEvaluationMode
        {
            get { return _licenseEvaluationMode; }
            set { _licenseEvaluationMode = value; }
        }

        /// <summary>
        /// Days before the end date from which the check warns.
        /// </summary>
        [ExportSettings]
        public int ExpirationWindow
        {
            get { return _expirationWindow; }
            set { _expirationWindow = value; }
        }
        #endregion Public Properties

        /// <summary>
        /// The licence to check, read anew on each evaluation.
        /// </summary>
        protected abstract LicenseInfo LicenseInfo { get; }

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo = string.Empty;
                LicenseInfo li = this.LicenseInfo;
                string what = this.LicenseEvaluationMode == LicenseMode.LicenseMaintenance ? "maintenance" : "licence";
                DateTime expiration = this.LicenseEvaluationMode == LicenseMode.LicenseMaintenance ? li.MaintenanceExpiration : li.LicenseExpiration;

                if (li.Status != LicenseStatus.OK)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The licence is {0}.", li.Status);
                }
                else if (DateTime.UtcNow > expiration)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The {0} expired on {1:d}.", what, expiration);
                }
                else if (expiration - DateTime.UtcNow <= TimeSpan.FromDays(this.ExpirationWindow))
                {
                    _KPIStatus = KPIStatus.Warning;
                    additionalInfo = string.Format("The {0} expires on {1:d}.", what, expiration);
                }
                else
                {
                    _KPIStatus = KPIStatus.Pass;
                    additionalInfo = string.Format("The {0} ({1}) is valid until {2:d}.", what, li.Type, expiration);
                }

                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods
    }
}
