using System;
using System.Collections;
using System.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// A collection of all mappings used when replicating user data from another 
	/// SharePoint server
	/// </summary>
	/// <remarks>
	/// The mappings rows are accessed from the database each time a request is made
	/// for the collection
	/// </remarks>
	public class UserMappingsCollection : DatabaseCollection
	{
		#region "Class Variables"
			/// <summary>
			/// Set by the public constructor; otherwise it is taken from the parent object on first
			/// retrieval, which must then be a PublishServer.
			/// </summary>
			private PublishServer _publishServer;
			/// <summary>
			/// Null until rows are retrieved or Add is called; loadArray, createNewRow and Table
			/// read it without a null check.
			/// </summary>
			UserMappingsDS _dsUserMappings;
		#endregion

		#region "Constructors, Destructor, and Finalize"
			/// <summary>
			/// Creates the list of User Mappings
			/// </summary>
			/// <param name="Replicator">The current instance of the Replicator class</param>
			/// <param name="Database">The database where User Mappings for this Replicator can be retrieved</param>
			/// <param name="ParentObject">The server to which all of
			/// the user mappings within this collection belong</param>
			internal UserMappingsCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject) { }

			/// <summary>
			/// Creates the list of User Mappings
			/// </summary>
			/// <param name="PublishServer">The server to which all of 
			/// the user mappings within this collection belong</param>
			public UserMappingsCollection(PublishServer PublishServer) 
			{
				// The parent object is not set here, so retrieval uses this field instead.
				_publishServer = PublishServer;
			}
		#endregion

		#region "Load/Save Object Methods"
			#region "Load Object Methods"
				/// <summary>
				/// Return an empty list to start off with
				/// </summary>
				protected override ICollection createCollectionContainer()
				{
					// addObject and the indexer cast the container to IList, so the container must
					// implement IList.
					return new ArrayList();
				}

				/// <summary>
				/// Retrieves the user mappings for the server from the database
				/// </summary>
				protected override void retrieveRowsFromDB()
				{
					//Retrieve all the User Mappings for the server
					using (var dalUserMappings = new UserMappingsDAL(Replicator, ReplicatorDatabase))
					{
						//Check whether the parentObject has been set correctly
						if (_publishServer == null)
							_publishServer = (PublishServer)_ParentObject;
						
						//Retrieve the mappings from the database
						_dsUserMappings = dalUserMappings.GetAllUserMappings(_publishServer.ID);
					}
				}
			#endregion

			#region "Save Object Methods"
				/// <summary>
				/// Saves the updated rows to the database
				/// </summary>
				internal override void saveState() 
				{
					//Check whether anything has changed and we are allowed to update
					if (IsUpdateOK && _dsUserMappings != null)
					{
						//Update the changes to the database
						using (var dalUserMappings = new UserMappingsDAL(Replicator, ReplicatorDatabase))
						{
							// The returned dataset replaces the one held, so later saves and Table
							// use what the update returned. This runs before the base save.
							_dsUserMappings = dalUserMappings.UpdateUserMappings(_dsUserMappings);
						}
					}

					//Save changes to objects
					base.saveState();
				}
			#endregion

			/// <summary>
			/// Populates the collection with objects once it has been read from the database
			/// </summary>
			internal override void loadArray()
			{
				//Call the base method
				base.loadArray();

				//Loop through the rows in the datatable, and create Objects from them
				foreach (UserMappingsDS.UserMappingsRow mappingRow in _dsUserMappings.UserMappings)
				{
					//Create an instance for this datarow
                    var newUserMapping = new UserMapping(this, mappingRow, false);

					//Save the user in the collection
					addObject(newUserMapping);
				}
			}

			/// <summary>
			/// Add an object to the collection
			/// </summary>
			internal override void addObject(BaseObject Object)
			{
                // Mappings keep the order in which they were added, which is the order the indexer
                // uses. Duplicates are not checked.
                var arr = (IList) collectionContainer;
                arr.Add(Object);
			}
		#endregion

		#region "Add/Remove Methods"
			/// <summary>
			/// Add a new UserMapping to the collection
			/// </summary>
			/// <param name="VirtualServerID">The server with which this mapping is associated</param>
			/// <param name="OldUser">The login of the original user</param>
			/// <param name="NewUser">The login of the new user</param>
			public UserMapping Add(Guid VirtualServerID, string OldUser, string NewUser)
			{
				//Check whether we have an uninitialised dataset
				if (_dsUserMappings == null)
					_dsUserMappings = new UserMappingsDS();

				//Create a new row in the user mappings table
				var createdRow = _dsUserMappings.UserMappings.NewUserMappingsRow();

				//Set the fields of the new row
				createdRow.VirtualServerID = VirtualServerID;
				// Logins are stored as given, with no check for empty or repeated values. The new
				// row is not in the table until it is added.
				createdRow.OldUser = OldUser;
				createdRow.NewUser = NewUser;

				//Create a UserMapping object to represent this row
                var retVal = new UserMapping(this, createdRow, true);

				//Save the UserMapping object in the internal list
				addObject(retVal);

				//Return the user mapping that has just been created
				return retVal;
			}
		#endregion
	
		#region "Other Methods"
			/// <summary>
			/// Creates a new row in the datatable for the user mapping row
			/// </summary>
			/// <notes>
			/// The user mapping is inserted into the database when the replicator collection
			/// is saved
			/// </notes>
			internal override DataRow createNewRow()
			{
				// Throws NullReferenceException if no dataset has been retrieved or created by
				// Add.
				return _dsUserMappings.UserMappings.NewUserMappingsRow();
			}
		#endregion

		#region "Properties"
			/// <summary>
			/// Gets the table being represented by this collection
			/// </summary>
			internal override DataTable Table
			{
				// Throws NullReferenceException if no dataset has been retrieved or created by
				// Add.
				get	{return _dsUserMappings.UserMappings;}
			}
			
			/// <summary>
			/// Gets a UserMapping for a specified ordinal
			/// </summary>
			public UserMapping this[int index]
			{
				// An index outside the list throws ArgumentOutOfRangeException.
				get {return (UserMapping)((IList)collectionContainer)[index];}
			}
		#endregion

		#region "Destructor and Dispose"
			/// <summary>
			/// Releases the database connection and disposes this object
			/// </summary>
			protected override void Dispose(bool Disposing)
			{
				//Check whether this object has been disposed already
				if (!_disposed)
				{
					//See if we are cleaning up resources
					if (Disposing)
					{
						//Release class objects
						_dsUserMappings = null;

						//Release base instance
						base.Dispose(Disposing);
					}
				}

				//Remember that we have disposed this object
				_disposed = true;
			}
		#endregion
	}
}
