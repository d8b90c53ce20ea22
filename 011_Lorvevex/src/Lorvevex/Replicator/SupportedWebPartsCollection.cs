/*
 * Keeps the catalog of web part types as SupportedWebPart objects built from a typed DataSet and
 * answers whether a given type is supported. retrieveRowsFromDB fills the DataSet through the
 * data-access layer, loadArray turns each row into an object, and saveState writes the DataSet
 * back through the same layer before clearing the dirty flag. Add builds a row in memory, creating
 * the DataSet if there is none yet. Lookups all go through GetSupportedWebPartByType, and Exists
 * and IsWebPartTypeSupported turn its not-found exception into false.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections; 
#endregion

namespace Lorvevex.Replicator
{
	/// <summary>
	/// This object provides a collection of SupportedWebParts, and is used for checking that web part types are supported
	/// </summary>
	public class SupportedWebPartsCollection : DatabaseCollection
	{
		#region Fields
		private BusinessEntities.SupportedWebPartsDS _dsSupportedWebParts;
        #endregion

		#region Constructors
		internal SupportedWebPartsCollection(Replicator Replicator, Utilities.Databases.ReplicatorDatabase Database,BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        { }

		#endregion

		#region Methods
		protected override ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		protected override void retrieveRowsFromDB()
		{
			using (Data.SupportedWebPartsDAL dal = new Data.SupportedWebPartsDAL(Replicator, ReplicatorDatabase))
			{
				// Replaces the held DataSet with what the data layer returns; the DAL is disposed
				// as soon as the fetch ends.
				this._dsSupportedWebParts = dal.GetAllSupportedWebParts();
			}
		}

		internal override void loadArray()
		{
			base.loadArray();
			foreach (BusinessEntities.SupportedWebPartsDS.SupportedWebPartsRow row in _dsSupportedWebParts.SupportedWebParts)
            {
				SupportedWebPart oSupportedWebPart = new SupportedWebPart(this,row,false);
				this.addObject (oSupportedWebPart);
            }
        }
		#endregion

		#region Functions

		#region WebPart public methods
		/// <summary>
		/// Any exception from the lookup yields false, while a type that is listed but marked
		/// unsupported still counts as existing.
		/// </summary>
		public bool Exists(string WebPartType)
		{
			bool bExists = false;
			try
			{
				SupportedWebPart swp = this.GetSupportedWebPartByType(WebPartType);
				if (swp != null)
				{
					bExists = true;
				}
			}
			catch
			{
				bExists = false;
			}

			return bExists;
		}

		public SupportedWebPart Add(string WebPartType,
                                                                                                string PlatformVersion,
                                                                                                string WebPartTitle,
                                                                                                string Author,
                                                                                                string AssemblyName,
                                                                                                string PersistWebPartPropertiesClass,
                                                                                                string ApplyWebPartPropertiesClass,
                                                                                                bool Supported)
		{
			// Lets Add work before anything was loaded; the new DataSet then starts out empty.
			if (_dsSupportedWebParts == null)
			{
				_dsSupportedWebParts = new Lorvevex.Replicator.BusinessEntities.SupportedWebPartsDS();
			}

			// NewSupportedWebPartsRow creates a row with the table's schema that is not yet part
			// of the table's Rows.
			BusinessEntities.SupportedWebPartsDS.SupportedWebPartsRow row = this._dsSupportedWebParts.SupportedWebParts.NewSupportedWebPartsRow();

			row.WebPartType = WebPartType;
			row.PlatformVersion = PlatformVersion;
			row.WebPartTitle = WebPartTitle;
			row.Author = Author;
			row.AssemblyName = AssemblyName;
			row.PersistWebPartPropertiesClass = PersistWebPartPropertiesClass;
            row.ApplyWebPartPropertiesClass = ApplyWebPartPropertiesClass;
			row.Supported = Supported;

            
			// Passes true where loadArray passes false for loaded rows, and calls Update before
			// the object enters the container.
			SupportedWebPart oSupportedWebPart = new SupportedWebPart(this, row, true);
			oSupportedWebPart.Update();
			this.addObject(oSupportedWebPart);
			
            return oSupportedWebPart;
		}
		#endregion

		/// <summary>
		/// Updates all SupportedWebParts
		/// </summary>
		internal override void saveState()
		{
			// IsUpdateOK is false while Clear is deleting children, so no write happens mid-clear;
			// a null DataSet skips the write. The DataSet returned by the DAL replaces the held
			// one.
			if (this.IsUpdateOK && this._dsSupportedWebParts != null)
			{
				using (Data.SupportedWebPartsDAL dal = new Data.SupportedWebPartsDAL(Replicator, ReplicatorDatabase))
				{
					this._dsSupportedWebParts = dal.UpdateSupportedWebParts(this._dsSupportedWebParts);
				}
			}

			base.saveState();
		}

		internal override DataRow createNewRow()
        {
			return _dsSupportedWebParts.SupportedWebParts.NewSupportedWebPartsRow();
        }

		internal override DataTable Table
        {
			get { return _dsSupportedWebParts.SupportedWebParts; }
        }

		internal override void addObject(BaseObject Object)
		{
			IList oIList = this.collectionContainer as IList;
			oIList.Add(Object);
		}

		public SupportedWebPart GetSupportedWebPartByType(string WebPartType)
		{
            if (Utilities.GeneralSettings.TraceInfo)
            {
                Utilities.GeneralSettings.TraceExecution("PP-Apply Event", "Start - GetSupportedWebPartByType") ;
                Utilities.GeneralSettings.TraceExecution("PP-Apply Event", "GetSupportedWebPartByType,WebPartType=" + WebPartType);
            }
            SupportedWebPart swpRet = null;
            // Enumeration goes through GetEnumerator, which in BaseCollection refreshes first and
            // walks a clone of the ArrayList.
            foreach (SupportedWebPart swp in this)
            {
                string _WebPartType = swp.WebPartType;
               

                string _WebPartTypeIn = WebPartType;


                // Both sides are trimmed, so " Foo " matches "Foo", but == stays case-sensitive
                // ordinal; a null type on either side throws NullReferenceException.
                _WebPartType = _WebPartType.TrimEnd();
                _WebPartType = _WebPartType.TrimStart();

                _WebPartTypeIn = _WebPartTypeIn.TrimEnd();
                _WebPartTypeIn = _WebPartTypeIn.TrimStart();
                if (_WebPartType == _WebPartTypeIn )
                {
                    if (swpRet == null)
                    {
                        swpRet = swp;
                    }
                    else
                    {
                        // Among several matches the highest integer PlatformVersion wins: with 12
                        // held and 14 found, 14 replaces it. If either parse fails, intCurrentVer
                        // stays int.MinValue and the held entry is kept.
                        int intMostRecentVer = int.MinValue; ;
                        int intCurrentVer = int.MinValue; ;

                        try
                        {
                            intMostRecentVer = int.Parse(swpRet.PlatformVersion);
                            intCurrentVer = int.Parse(swp.PlatformVersion);
                        }
                        catch
                        { }
                        if (intCurrentVer > intMostRecentVer)
                        {
                            swpRet = swp;
                        }
                    }
                }

                // A match whose PlatformVersion equals the running SharePoint major version as
                // text returns at once, ahead of higher versions: with major 12 and rows 14 then
                // 12, the 12 row is returned. "12.0" would not match "12".
                if (swp.WebPartType.Trim() == WebPartType.Trim() && swp.PlatformVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major.ToString())
                {
                    return swp;
                }
            }            
            // Reached only when no match carried the running version, so the highest-version match
            // is returned.
            if (swpRet != null)
            {
                return swpRet;
            }

            if (Utilities.GeneralSettings.TraceInfo  )
            {
                Utilities.GeneralSettings.TraceExecution("PP-Apply Event", "End - GetSupportedWebPartByType");
            }
            // No match at all ends in a ReplicatorException with the requested type in its
            // message; the end trace is written only on this path.
            throw new Brabefen.Replicator.ReplicatorException(Utilities.ResourceText.GetString("SUPPORTED_WEB_PART_NOT_FOUND", new object[] { WebPartType }));
		}

		public bool IsWebPartTypeSupported(string WebPartType)
		{
			bool bSupported = false;
			try
			{
				SupportedWebPart swp = this.GetSupportedWebPartByType(WebPartType);
				// Any lookup exception leaves bSupported false.
				bSupported = swp.Supported;
			}
			catch{}

            return bSupported;
		}
        #endregion

		#region Properties
        public SupportedWebPart this[int index]
		{
            get { return (SupportedWebPart)((IList)collectionContainer)[index]; }
		}
		#endregion
        
        #region Dispose Support
		/// <summary>
		/// Clears the DataSet reference and runs base cleanup only on an explicit Dispose; a
		/// finalizer call just sets _disposed.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
			if (!this._disposed)
			{
				if (Disposing)
				{
					this._dsSupportedWebParts = null;
					base.Dispose(Disposing);
				}
			}

			this._disposed = true;
		}

		#endregion
    }//end of the class
}//end of the namespace
