/*
 * Keeps the list of supported SharePoint versions, keyed by version string, and keeps the database
 * table of them in step with an XML definition. With a database, the rows that retrieveRowsFromDB
 * fetches become items in loadArray; without one, the items are built from an XML resource
 * embedded in the assembly. InitializeDB, LoadXMLFromString and LoadXMLFromFile each parse an XML
 * document and pass it to ParseXMLToDB, which inserts new versions and updates known ones through
 * the data access layer. Whether a version is known is judged from the items already loaded in
 * memory, so loading must happen before any of these imports.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using Microsoft.SharePoint;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// A collection of SupportedWSSVersions
	/// </summary>
	public class SupportedWSSVersionsCollection : DatabaseCollection
	{

		/// <summary>
		/// Typed dataset shared by loading, Add, createNewRow and Table. It stays null until
		/// retrieveRowsFromDB finds a database or Add creates it.
		/// </summary>
		private SupportedWSSVersionsDS _dsSupportedWSSVersions;

		internal SupportedWSSVersionsCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject)
		{
		}

		/// <summary>
		/// The container is keyed by the Version string, so lookups through the string indexer are
		/// exact and case-sensitive.
		/// </summary>
		protected override ICollection createCollectionContainer()
		{
			return new Dictionary<string, SupportedWSSVersion>();
		}

        protected Dictionary<string, SupportedWSSVersion> collection
        {
            get { return (Dictionary<string, SupportedWSSVersion>)collectionContainer; }
        }
		/// <summary>
		/// Fills the dataset with every stored version. When no database exists it does nothing,
		/// and loadArray then takes its XML branch instead of reading rows.
		/// </summary>
		protected override void retrieveRowsFromDB()
		{
            if (ReplicatorDatabase.DatabaseExists)
            {
                // The using block disposes the data access object once the rows are fetched. The
                // dataset it returned is kept in the field.
                using (SupportedWSSVersionsDAL database = new SupportedWSSVersionsDAL(Replicator, ReplicatorDatabase))
                {
                    _dsSupportedWSSVersions = database.GetAllSupportedWSSVersions();
                }
            }
		}

		internal override void loadArray()
		{
			base.loadArray();

            // Only bother to get the DataRows if we are connected to a database.
            if (ReplicatorDatabase.DatabaseExists)
            {
                // get handle on the supported version rows
                foreach (SupportedWSSVersionsDS.SupportedWSSVersionsRow row in this._dsSupportedWSSVersions.SupportedWSSVersions)
                {
                    // Create a new supported version object
                    SupportedWSSVersion supportedWSSVersion = new SupportedWSSVersion(this, row, false);

                    // addObject ignores a row whose Version is already in the collection, so the
                    // first row read for a version wins.
                    addObject(supportedWSSVersion);
                }
            }
            // Otherwise fallback into the static XML to get the supported versions list
            else
            {
                // Without a database, the list comes from the XML resource compiled into this
                // assembly. Items are built from XML elements, not rows, and nothing is written
                // back.
                XmlDocument xmlSource = new XmlDocument();
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.IO.Stream fileStream = assembly.GetManifestResourceStream("Brabefen.Replicator.SupportedWSSVersions.xml");
                xmlSource.Load(fileStream);
                ParseXMLToCollection(xmlSource);
            }
		}

		/// <summary>
		/// Stores the item under its Version. A duplicate version is ignored rather than replacing
		/// the stored item.
		/// </summary>
		internal override void addObject(BaseObject Object)
		{
			SupportedWSSVersion supportedWSSVersion = (SupportedWSSVersion)Object;

			if(!collection.ContainsKey(supportedWSSVersion.Version))
			{
				collection[supportedWSSVersion.Version] = supportedWSSVersion;
			}
		}

		/// <summary>
		/// Builds a dataset row from the arguments and wraps it in a new item.
		/// NewSupportedWSSVersionsRow only creates a row with the table's schema; this method does
		/// not add the row to the table. If the version already exists, the returned object is not
		/// the one stored in the collection.
		/// </summary>
		public SupportedWSSVersion Add(string Version, string FriendlyName, string Product, int WSSVersionNumber, string MinReplicatorVersion, bool Supported, string ContentDBExtendScript, string ContentDBUnExtendScript, string ContentDBPortalExtendScript, string ContentDBPortalUnExtendScript, string ConfigDBExtendScript, string ConfigDBUnExtendScript)
		{
			// Creates the dataset on demand, so Add also works when no database was read.
			if(_dsSupportedWSSVersions == null)
				_dsSupportedWSSVersions = new SupportedWSSVersionsDS();
			
			SupportedWSSVersionsDS.SupportedWSSVersionsRow row = this._dsSupportedWSSVersions.SupportedWSSVersions.NewSupportedWSSVersionsRow();
			
			row.Version = Version;
			row.FriendlyName = FriendlyName;
			row.Product = Product;
			row.WSSVersionNumber = WSSVersionNumber;
			row.MinReplicatorVersion = MinReplicatorVersion;
			row.Supported = Supported;
			row.ContentDBExtendScript = ContentDBExtendScript;
			row.ContentDBUnExtendScript = ContentDBUnExtendScript;
			row.ContentDBPortalExtendScript = ContentDBPortalExtendScript;
			row.ContentDBPortalUnExtendScript = ContentDBPortalUnExtendScript;
			row.ConfigDBExtendScript = ConfigDBExtendScript;
			row.ConfigDBUnExtendScript = ConfigDBUnExtendScript;

			SupportedWSSVersion supportedWSSVersion = new SupportedWSSVersion(this, row, true);

			addObject(supportedWSSVersion);

			return supportedWSSVersion;
		}


		#region Internal Properties

		/// <summary>
		/// Needs the dataset to exist already, either filled by retrieveRowsFromDB or created by
		/// Add.
		/// </summary>
		internal override DataRow createNewRow()
		{
			return _dsSupportedWSSVersions.SupportedWSSVersions.NewSupportedWSSVersionsRow();
		}

		internal override DataTable Table
		{
			get { return _dsSupportedWSSVersions.SupportedWSSVersions; }
		}

		#endregion Internal Properties

		/// <summary>
		/// Adds nothing to the base class's save behaviour.
		/// </summary>
		internal override void saveState()
		{
			base.saveState();

		}		
	
		#region Disposal

		/// <summary>
		/// The _disposed flag makes repeated calls harmless. The dataset is released and the base
		/// class is disposed only when Disposing is true, yet the flag is set on either path.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{		
			// Clear up any resourecs
			if (!_disposed)
			{
				if (Disposing)
				{
					this._dsSupportedWSSVersions = null;

					// This will call Dispose on any unmanaged resources.
					base.Dispose(Disposing);
				}
			}
			_disposed = true;		
        }

        #endregion Disposal

        /// <summary>
        /// Initialise the Database with this table
        /// </summary>
        internal void InitializeDB(bool ClearFirst)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SupportedWSSVersionCollection::InitializeDB", "Start");
            }
            // InitializeDB uses the same embedded XML as the no-database branch of loadArray, but
            // writes its contents to the database. ClearFirst is passed on as the overwrite flag,
            // and nothing is deleted here.
            XmlDocument xmlSource = new XmlDocument();

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.IO.Stream fileStream = assembly.GetManifestResourceStream("Brabefen.Replicator.SupportedWSSVersions.xml");

                // Only XML parse errors are rewrapped below; any other exception from loading the
                // resource passes to the caller unchanged.
                xmlSource.Load(fileStream);
            }
            catch (XmlException xmlEx)
            {
                // The full text of the parse error, including its stack trace, is folded into the
                // message of a plain Exception.
                string exMessage = "Unable to load or parse XML file. ERROR:" + xmlEx.ToString() + ".";
                throw new Exception(exMessage);
            }


            ParseXMLToDB(xmlSource, ClearFirst);

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SupportedWSSVersionCollection::InitializeDB", "End");
            }
        }

        public void LoadXMLFromString(string stream)
        {
            XmlDocument xmlSource = new XmlDocument();
            // Setting no resolver means that external references, such as a DTD, are not fetched
            // while the supplied text is loaded.
            xmlSource.XmlResolver = null;

            try
            {
                xmlSource.LoadXml(stream);
            }
            catch (XmlException xmlEx)
            {
                string exMessage = "Unable to load or parse XML file. ERROR:" + xmlEx.ToString() + ".";
                throw new Exception(exMessage);
            }


            // XML supplied as a string never forces an update of a version whose stored minimum
            // replicator version is newer.
            ParseXMLToDB(xmlSource, false);
        }

        /// <summary>
        /// overwriteVersions lets the file replace versions even when their stored minimum
        /// replicator version is newer than the one in the file.
        /// </summary>
        public void LoadXMLFromFile(string filename, bool overwriteVersions)
        {
            XmlDocument xmlSource = new XmlDocument();
            xmlSource.XmlResolver = null;

            try
            {
                xmlSource.Load(filename);
            }
            catch (XmlException xmlEx)
            {
                string exMessage = "Unable to load or parse XML file. ERROR:" + xmlEx.ToString() + ".";
                throw new Exception(exMessage);
            }
            catch (Exception ex)
            {
                string exMessage = "Unable to access XmlDocument object. ERROR:" + ex.ToString() + ".";
                throw new Exception(exMessage);
            }


            ParseXMLToDB(xmlSource, overwriteVersions);
        }

        /// <summary>
        /// Builds one item per WSSVersion element, wherever it appears in the document, and keeps
        /// only the first item for each version.
        /// </summary>
        private void ParseXMLToCollection(XmlDocument xmlDocument)
        {
            // First we get the xml.
            XmlNodeList WSSVersions = xmlDocument.GetElementsByTagName("WSSVersion");
            // Now loop through the versions and add them.
            foreach (XmlElement xmlElement in WSSVersions)
            {
                SupportedWSSVersion supportedWSSVersion = new SupportedWSSVersion(xmlElement);
                addObject(supportedWSSVersion);
            }

            // No save state - this SupportedWSSVersions is only read.

        }

        /// <summary>
        /// Walks every WSSVersion element and reads each field, falling back to its default when
        /// the field is missing or malformed. It then inserts or updates one database row per
        /// element. The in-memory collection is checked but not changed, so it does not reflect
        /// these writes until it is loaded again.
        /// </summary>
        private void ParseXMLToDB(XmlDocument xmlDocument, bool overwriteVersions)
        {
            // First we get the xml.
            XmlNodeList WSSVersions = xmlDocument.GetElementsByTagName("WSSVersion");
            // The DAL targets the configuration database of the replicator connection and stays
            // open for the whole loop, so all elements share one DAL object.
            using (SupportedWSSVersionsDAL dal = new SupportedWSSVersionsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
            {
                // Now loop through the versions and update or insert them.
                foreach (XmlElement xmlElement in WSSVersions)
                {
                    #region Initialise variables
                    string version = string.Empty;
                    string friendlyName = string.Empty;
                    string product = string.Empty;
                    int wssVersionNumber = 0;
                    // Default used when an element has no usable MinReplicatorVersion. It also
                    // takes part in the version comparison further down.
                    string minReplicatorVersion = "3.1.0.0";
                    bool supported = false;
                    string contentDBExtendScript = string.Empty;
                    string contentDBUnExtendScript = string.Empty;
                    string contentDBExtendTouchUpScript = string.Empty;
                    string contentDBUnExtendTouchUpScript = string.Empty;
                    string contentDBPortalExtendScript = string.Empty;
                    string contentDBPortalUnExtendScript = string.Empty;
                    string configDBExtendScript = string.Empty;
                    string configDBUnExtendScript = string.Empty;
                    string socialDBExtendScript = string.Empty;
                    string socialDBUnExtendScript = string.Empty;
                    #endregion

                    #region Generate Variables

                    // Every field is read in its own try block. A missing child makes
                    // SelectSingleNode return null and InnerText throw, and the empty catch then
                    // keeps the default, so one bad field never skips the element.
                    try
                    {
                        // The descendant axis takes the first matching node at any depth under
                        // this element.
                        version = xmlElement.SelectSingleNode("descendant::Version").InnerText;
                        // Trimming both ends makes a value like " 1.2 " become "1.2", so it
                        // matches the dictionary key used by the indexer.
                        version = version.TrimEnd().TrimStart();
                    }
                    catch
                    { }

                    try
                    {
                        friendlyName = xmlElement.SelectSingleNode("descendant::FriendlyName").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        product = xmlElement.SelectSingleNode("descendant::Product").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        // Text that is not a whole number, such as "abc", makes Convert.ToInt32
                        // throw, and the number stays 0.
                        wssVersionNumber = Convert.ToInt32(xmlElement.SelectSingleNode("descendant::WSSVersionNumber").InnerText);
                    }
                    catch
                    { }

                    try
                    {
                        minReplicatorVersion = xmlElement.SelectSingleNode("descendant::MinReplicatorVersion").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        // Convert.ToBoolean accepts "true" or "False" in any case, but text such
                        // as "1" throws, leaving supported as false.
                        supported = Convert.ToBoolean(xmlElement.SelectSingleNode("descendant::Supported").InnerText);
                    }
                    catch
                    { }

                    try
                    {
                        contentDBExtendScript = xmlElement.SelectSingleNode("descendant::ContentDBExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        contentDBUnExtendScript = xmlElement.SelectSingleNode("descendant::ContentDBUnExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        contentDBExtendTouchUpScript = xmlElement.SelectSingleNode("descendant::ContentDBExtendTouchUpScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        contentDBUnExtendTouchUpScript = xmlElement.SelectSingleNode("descendant::ContentDBUnExtendTouchUpScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        contentDBPortalExtendScript = xmlElement.SelectSingleNode("descendant::ContentDBPortalExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        contentDBPortalUnExtendScript = xmlElement.SelectSingleNode("descendant::ContentDBPortalUnExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        configDBExtendScript = xmlElement.SelectSingleNode("descendant::ConfigDBExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        configDBUnExtendScript = xmlElement.SelectSingleNode("descendant::ConfigDBUnExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        socialDBExtendScript = xmlElement.SelectSingleNode("descendant::SocialDBExtendScript").InnerText;
                    }
                    catch
                    { }

                    try
                    {
                        socialDBUnExtendScript = xmlElement.SelectSingleNode("descendant::SocialDBUnExtendScript").InnerText;
                    }
                    catch
                    { }

                    #endregion Generate Variables

                    // The insert-or-update choice rests on the items loaded in memory, not on a
                    // fresh database read.
                    SupportedWSSVersion existingVersion = this[version];

                    if (existingVersion == null)
                    {
                        // This path writes the touch-up and social scripts as well, which Add has
                        // no parameters for.
                        dal.AddSupportedWSSVersion(version, friendlyName, product, wssVersionNumber, minReplicatorVersion, supported, contentDBExtendScript, contentDBUnExtendScript, contentDBExtendTouchUpScript, contentDBUnExtendTouchUpScript, contentDBPortalExtendScript, contentDBPortalUnExtendScript, configDBExtendScript, configDBUnExtendScript, socialDBExtendScript, socialDBUnExtendScript);
                    }
                    else
                    {
                        // Both minimums are parsed with System.Version so that they compare by
                        // number. Text that does not parse, or is missing, leaves the value null.
                        Version existingMinReplicatorVersion = null;
                        Version replicatorMinReplicatorVersion = null;
                        try
                        {
                            existingMinReplicatorVersion = new Version(existingVersion.MinReplicatorVersion);
                        }
                        catch { }
                        try
                        {
                            replicatorMinReplicatorVersion = new Version(minReplicatorVersion);
                        }
                        catch { }

                        if (existingMinReplicatorVersion == null || replicatorMinReplicatorVersion == null || (existingMinReplicatorVersion <= replicatorMinReplicatorVersion || overwriteVersions))
                        {
                            dal.UpdateSupportedWSSVersion(version, friendlyName, product, wssVersionNumber, minReplicatorVersion, supported, contentDBExtendScript, contentDBUnExtendScript, contentDBExtendTouchUpScript, contentDBUnExtendTouchUpScript, contentDBPortalExtendScript, contentDBPortalUnExtendScript, configDBExtendScript, configDBUnExtendScript, socialDBExtendScript, socialDBUnExtendScript);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Returns null rather than throwing when the version is not loaded, which lets
		/// ParseXMLToDB test for new versions.
		/// </summary>
		public SupportedWSSVersion this[string SharePointVersion]
		{
			get
			{
				if(this.collection.ContainsKey(SharePointVersion))				
					return collection[SharePointVersion];
				else
					return null;
			}
		}

        /// <summary>
        /// Method that deletes all rows from the DB.
        /// </summary>
        private void DeleteAllSupportedWSSVersions()
        {
            // Removes every stored version row through a short-lived DAL against the configuration
            // database, and leaves the in-memory collection untouched.
            try
            {
                using (SupportedWSSVersionsDAL dal = new SupportedWSSVersionsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                {
                    dal.DeleteAllSupportedWSSVersions();
                }
            }
            catch (Exception ex)
            {
                // Any failure from the delete reaches the caller as the same exception object.
                throw ex;
            }
        }
	}
}
