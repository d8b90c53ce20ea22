/*
 * Adds a database server name and a database name to the KPI base so that database-backed KPIs
 * carry their connection target. Both properties are marked for export and import, so the
 * reflective settings code inherited from ExportableKPIBase writes them as XML attributes and
 * reads them back.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using Brabefen.KPI.Utilities;

namespace Brabefen.KPI
{
    [Serializable]
    public class DatabaseKPIBase : KPIBase, Brabefen.KPI.Contracts.Configuration.IDatabaseConfigurationKPI
    {
        #region Fields
        private string _databaseServer = string.Empty;
        private string _databaseName = string.Empty;
        #endregion Fields

        #region Constructors
        public DatabaseKPIBase()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public string DatabaseServer
        {
            get { return _databaseServer; }
            set { _databaseServer = value; }
        }

        [ExportSettings]
        public string DatabaseName
        {
            get { return _databaseName; }
            set { _databaseName = value; }
        }
        #endregion Public Properties
    }
}
