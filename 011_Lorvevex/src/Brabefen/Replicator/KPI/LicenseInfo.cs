using System;
using Brabefen.Licensing.LicenseServer.Service;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// The state of a licence as a licence check reads it: its status, its term and the dates
    /// (UTC) on which the licence and its maintenance end.
    /// </summary>
    [Serializable]
    public class LicenseInfo
    {
        #region Fields
        private LicenseStatus _status = LicenseStatus.OK;
        private LicenseType _type = LicenseType.NotApplicable;
        private DateTime _licenseExpiration = DateTime.MinValue;
        private DateTime _maintenanceExpiration = DateTime.MinValue;
        #endregion Fields

        #region Public Properties
        public LicenseStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public LicenseType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public DateTime LicenseExpiration
        {
            get { return _licenseExpiration; }
            set { _licenseExpiration = value; }
        }

        public DateTime MaintenanceExpiration
        {
            get { return _maintenanceExpiration; }
            set { _maintenanceExpiration = value; }
        }
        #endregion Public Properties
    }
}
