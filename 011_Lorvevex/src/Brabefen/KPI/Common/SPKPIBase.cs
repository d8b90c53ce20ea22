using System;
using Brabefen.KPI;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Base of the checks that look at one SharePoint location: the URL of that location and the
    /// scope (web application, site collection or web site) it names.
    /// </summary>
    [Serializable]
    public class SPKPIBase : KPIBase, ISPContextKPI
    {
        #region Fields
        private string _url = string.Empty;
        private SPScope _scope = SPScope.WebApplication;
        #endregion Fields

        #region Constructors
        public SPKPIBase()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public string URL
        {
            get { return _url; }
            set { _url = value; }
        }

        [ExportSettings]
        public SPScope Scope
        {
            get { return _scope; }
            set { _scope = value; }
        }
        #endregion Public Properties
    }
}
