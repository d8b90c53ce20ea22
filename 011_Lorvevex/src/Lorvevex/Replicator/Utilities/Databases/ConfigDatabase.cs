using System;
using System.Collections;
using System.Data;
using System.Reflection;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Lorvevex.Replicator.Utilities.Databases
{   /// <summary>
    ///   The Configuration Database DB Hook
    /// </summary>
    public class ConfigDatabase : Lorvevex.Common.Databases.Database
    {
        /// <summary>
        /// Compiled-in hook version returned by DBHookVersion; CurrentDBHookVersion is the value
        /// read from the database, so the two can differ.
        /// </summary>
        private const string DBHOOKVERSION = "5.0.0.0";
        private bool _repVersionLoaded = false;
        private System.Version _repVersion = null;
        /// <summary>
        /// Cache for WSSVersionInfo; while it stays null, every access retries the reflection
        /// lookup.
        /// </summary>
        private object _wssVersionInfoObject = null;

        Hashtable _contentDatabases = new Hashtable();

        public ConfigDatabase(Microsoft.SharePoint.Administration.SPConfigDatabase ConfigDatabase)
            : base(ConfigDatabase.Name, ConfigDatabase.Server, true)
        {
        }

        /// <summary>
        /// Builds a new Version object on each call by parsing the constant above.
        /// </summary>
        public System.Version DBHookVersion
        {
            get
            {
                return new System.Version(DBHOOKVERSION);
            }
        }


        public Guid GetVirtualServerIDFromSite(SPSite Site)
        {
            return Site.WebApplication.Id;
        }
       
        /// <summary>
        /// Nothing is cached here, so each call creates a new wrapper around the site's content
        /// database.
        /// </summary>
        public ContentDatabase GetContentDatabase(SPSite Site)
        {
            return new ContentDatabase(Site.ContentDatabase,this.EnableConnectionPooling);
        }
        /// <summary>
        /// With CatchExceptions true the call returns and does nothing; otherwise it throws a
        /// ReplicatorException whose localized message names this database.
        /// </summary>
        public override void DeleteDatabase(bool CatchExceptions)
        {
            //if the config database is missing, the server shouldnt be replicating.
            if (!CatchExceptions)
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CANT_DEL_THIS_TYPE_OF_DB", new object[] { this.Name }));
        }

        public System.Version CurrentDBHookVersion
        {
            get
            {
                if (_repVersionLoaded == false)
                {
                    _repVersion = loadDBHookVersion();
                    _repVersionLoaded = true;
                }
                return _repVersion;
                
            }
        }
        private System.Version loadDBHookVersion()
        {
            // This default is returned when opening, switching database, running the procedure or
            // parsing fails, because the empty catch below swallows all of those errors.
            System.Version _version = new System.Version("0.0.0.0");
            try
            {
                this.beginDBOperation();
                this.Connection.Open();
                // The procedure is resolved in the database named by this.Name, so this switch
                // must come after Open and before the call.
                this.Connection.ChangeDatabase(this.Name);
                // A null result makes the Version constructor throw, and so does a string such as
                // "abc"; both errors end in the catch and leave 0.0.0.0.
                string sTempVersion = (string) SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorGetReplicatorVersion");
                _version = new Version(sTempVersion);
            }
            catch 
            {//Error in getting/parsing the version 
            }
            finally
            {
                // Runs on success and on failure, so every beginDBOperation above is paired with
                // endDBOperation.
                this.Connection.Close();
                this.endDBOperation();
            }
            return _version;
        }

        public object WSSVersionInfo
        {

            get
            {
                Type ReplicatorType;

                if (_wssVersionInfoObject == null)
                {
                    if (this.ReplicatorObject != null)
                    {
                        
                        // The type is looked up by name at run time; if GetType finds nothing or
                        // the property is missing, the cache stays null and the getter returns
                        // null.
                        ReplicatorType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
                        if (ReplicatorType != null)
                        {
                            PropertyInfo pInfoWSSVersion = ReplicatorType.GetProperty("WSSVersionInfo");
                            if (pInfoWSSVersion != null)
                            {
                                //this one gets the OBJECT.
                                _wssVersionInfoObject = pInfoWSSVersion.GetValue(this.ReplicatorObject, null);
                            }
                        }
                    }
                }
                return _wssVersionInfoObject;
            }
        }
        public void UnextendDB()
        {
            // The getter is evaluated twice; the cast throws InvalidCastException if the returned
            // object is not a SupportedWSSVersion.
            Lorvevex.Replicator.SupportedWSSVersion _wssVersionInfo = this.WSSVersionInfo != null ? (Lorvevex.Replicator.SupportedWSSVersion)this.WSSVersionInfo : null;

            if (_wssVersionInfo != null) //Atleast we have some information about how to unextend correctly..
            {
                if ((_wssVersionInfo.Supported) &&
                    (_wssVersionInfo.ConfigDBUnExtendScript != string.Empty))
                {

                    System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
                    // Takes scripts from the executing assembly, passing the embedded-resource
                    // namespace prefix and the script name given by the version info.
                    System.Collections.ICollection SQLScriptList = this.getSQLScripts(a, "Lorvevex.Replicator.Utilities.Databases.DBScripts.SharePoint.", _wssVersionInfo.ConfigDBUnExtendScript);
                    this.executeSQL(SQLScriptList, false, true);

                }

            }
           
        }


    }
}
