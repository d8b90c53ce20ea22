using System;
using System.Data;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;

using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Common;
using Lorvevex.Replicator.Utilities;

using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for ReplicatorEvent.
	/// </summary>
	public class ReplicatorEvent : DatabaseBaseObject, IReplicatorEvent
	{
		/// <summary>
		/// Workflow event IDs 4100-4102 and workflow item IDs 4150-4152 need the workflow licence;
		/// both ranges include their end values.
		/// </summary>
		private const int WorkflowEventsFirstId = 4100;
		private const int WorkflowEventsLastId = 4102;
		private const int WorkflowItemEventsFirstId = 4150;
		private const int WorkflowItemEventsLastId = 4152;
		/// <summary>
		/// Publishing event IDs 9000-9030, including both ends, need the publishing licence.
		/// </summary>
		private const int PublishingEventsFirstId = 9000;
		private const int PublishingEventsLastId = 9030;

		private Assembly _assembly;
		private bool? _licensed = null;
		private Version _lowerVersionLimit;
		private Version _upperVersionLimit;
		private PackageFormat? _packageFormats = null;

		private string _licenseErrorMessage = string.Empty;
		
		/// <summary>
		/// Creates a new ReplicatorEvent object
		/// </summary>
		/// <param name="ParentCollection">Collection that this event is a child of.</param>			
		/// <param name="Row">Provides the configuration information for the event.</param>
		/// <param name="bNewDSRow">Indicates if this database row has bee added to the dBase already.</param>
		public ReplicatorEvent (BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
			 : base(ParentCollection, Row, bNewDSRow)
        {
        }

	    #region Public Properties

		internal BusinessEntities.ReplicatorEventsDS.ReplicatorEventsRow Row
		{
			get { return (BusinessEntities.ReplicatorEventsDS.ReplicatorEventsRow) row; }
		}

        /// <summary>
        /// The ReplicatorEventList this event belongs to
        /// </summary>
        public ReplicatorEventsCollection ReplicatorEventList
		{
			get { return (ReplicatorEventsCollection) parentCollection; }
		}

		/// <summary>
		/// ID of this event record
		/// </summary>
		public int EventID
		{
			get { return Row.EventID; }
		}
		
		public Guid EventGroupID
		{
			get { return Row.EventGroupID; }
		}
	
		/// <summary>
		/// Title of this event
		/// </summary>
		public string EventTitle
		{
			get { return Row.EventTitle; }
		}
		public ReplicatorEventType EventType
		{
			get
			{
				if (this.EventGroupID == EventGroupIds.SystemEvents)
				{
					return ReplicatorEventType.System;
				}
				else
				{
					return ReplicatorEventType.SharePoint;
				}
			}
		}
        /// <summary>
		/// Description of this event
		/// </summary>
		public string EventDescription
		{
			get { return Row.EventDescription; }
		}

		public string AssemblyName
		{
			get 
			{ 
				string AssemblyName = Row.AssemblyName;
				// The stored name may include the file extension, and Assembly.Load takes a name
				// without it, so "Foo.dll" becomes "Foo".
				AssemblyName = AssemblyName.Replace(".dll", "");
				return AssemblyName; 
			}
		}

		public string SharePointEventClass
		{
			get { return Row.SharePointEventClass; }
		}

		public bool Visible
		{
			get { return Row.Visible; }
		}

		public bool Enabled
		{
			get { return Row.Enabled; }
			set { Row.Enabled = value; }
		}

		private Assembly EventAssembly
		{
			get
			{
				if (_assembly == null)
				{
					if (this.AssemblyName != null && this.AssemblyName.Length > 0)
					{
						this._assembly = Assembly.Load(this.AssemblyName);
					}
					else
					{
						//Not specified, use the containing assembly
						this._assembly = Assembly.GetCallingAssembly();
					}
				}
				return _assembly;
			}
		}
   
		public bool Queueable
		{
			get { return Row.Queueable; }
		}
		
		public bool Capturable
		{
			get { return Row.Captureable; }
		}

		internal void CheckLicense()
		{
			if (!Licensed)
			{
				// Licensing Violation
				throw new ReplicatorException (_licenseErrorMessage, ReplicatorException.Level.Error);
			}
		}

		public bool Licensed
		{
			get
			{
				// The result and the error message are worked out once and cached for the life of
				// this object.
				if (!(_licensed.HasValue))
				{
					_licensed = true;
					if (this.EventGroupID == EventGroupIds.WorkFlowEvents)
					{
						// WI Event
						if ((!this.Replicator.License.IsEnabledFeature(LicenseFeatureType.SharepointWorkflowSupport)) && 
							((this.EventID >= WorkflowEventsFirstId && this.EventID <= WorkflowEventsLastId) || 
						    (this.EventID >= WorkflowItemEventsFirstId && this.EventID <= WorkflowItemEventsLastId))) 
						{
							_licensed = false;
							_licenseErrorMessage = ResourceText.GetString(ResourceText.IDs.ERR_WI_NOT_LICENSED);
						}
					}
					else												
						// PP Event
						if (this.EventID >= PublishingEventsFirstId && 
							this.EventID <= PublishingEventsLastId) 
						{
							if (!this.Replicator.License.IsEnabledFeature(LicenseFeatureType.SharepointLookAndFeelSupport))
							{
								_licensed = false;
								_licenseErrorMessage = ResourceText.GetString(ResourceText.IDs.ERR_PP_NOT_LICENSED);
							}
						}
				}
				return _licensed.Value;
			}
		}
		/// <summary>
		/// Should this eventReplicator be added
		/// to the list of events allowed in the maps for a server connection
		/// </summary>
		public bool AddToMaps
		{
			get { return Row.AddToMaps; }
		}
		public string MinReplicatorVersion
		{
			get { return Row.MinRepVersion; }
		}
		public ReplicatorEvent.VersionMatch ReplicatorVersionMatch
		{
			get { return (VersionMatch) Row.ReplicatorVersionMatch; }
		}
		public Version LowerVersionLimit
		{
			get
			{
				if (!(_lowerVersionLimit != null))
				{
					_lowerVersionLimit = parseVersionString(Row.LowerVersionLimit, false); 
				}
				return _lowerVersionLimit;
			}
		
		}
		public Version UpperVersionLimit
		{
			get
			{
				if (!(_upperVersionLimit != null))
				{
					_upperVersionLimit = parseVersionString(Row.UpperVersionLimit, true); 
				}
				return _upperVersionLimit;
			}
		}

		/// <summary>
		/// Worked example: "14" becomes "14.0", giving 14.0. For the upper bound, SetMaxIfZero
		/// turns a zero major or minor into Int32.MaxValue, so an empty string gives
		/// MaxValue.MaxValue.0.0, and "14.0" gives 14.MaxValue.0.0, which takes in every 14.x
		/// version.
		/// </summary>
		private Version parseVersionString(string versionString, bool SetMaxIfZero)
		{
			Version ReturnValue = new Version();
			
			//Parse the minimum version string
			//Strings should be in XX.YY.ZZ.RR or XX.YY.ZZ format
			if (!string.IsNullOrEmpty(versionString))
			{
				//Add a second period to yield XX.YY
				if (!(versionString.Contains(".")))
				{
					versionString += ".0";
				}				
			
				try
				{
					ReturnValue = new Version(versionString);
				}
				catch (ArgumentException) { /* default to 0.0.0.0 */ }
			}
			//Set version to Max if requested and the original value had ZERO in the Major or Minor fields
			if (SetMaxIfZero == true)
			{
				int Major = ReturnValue.Major;
				int Minor = ReturnValue.Minor;
				// set the build and revision to zero if they were not supplied
				int Build = Math.Max(ReturnValue.Build, 0);
				int Revision = Math.Max(ReturnValue.Revision, 0);

				if (ReturnValue.Major == 0)
				{
					Major = Int32.MaxValue;
				}
				
				if (ReturnValue.Minor == 0)
				{
					Minor = Int32.MaxValue;
				}
				ReturnValue = new Version(Major, Minor, Build, Revision);
			}
			return ReturnValue;
		}
        /// <summary>
        /// Creates a new SharePoint event replication event based on the event data.
        /// </summary>
        internal ReplicationPackageEvent GetReplicationPackageEventClass(IReplicatorEventController EventController, bool BaseTypeOnly, Event SharePointEvent, 
            BaseCollection ParentCollection, BusinessEntities.ReplicationPackageEventsDS.ReplicationPackageEventsRow Row, bool bNewDSRow)
        {
            ReplicationPackageEvent replicationEvent = null;
            replicationEvent = new Lorvevex.Replicator.EventHandlers.ControllerEvent(SharePointEvent, ParentCollection, Row, bNewDSRow);
            return replicationEvent;
        }

        /// <summary>
        /// Creates a new SharePoint event based on the event data.
        /// </summary>
        internal Event GetSharePointEventClass(EventCollection ParentCollection, SharePointEventsDS.SharePointEventsRow Row, bool bNewDSRow)
        {
            //Go get the wrapper event class
            return this.CreateSharePointEvent(ParentCollection, Row, bNewDSRow);
        }

        internal Event CreateSharePointEvent(EventCollection ParentCollection, SharePointEventsDS.SharePointEventsRow Row, bool bNewDSRow)
        {
            Event eventClass = null;
            try
            {

                //Go get the assembly for this event
                Assembly containingAssembly;
                if (this.AssemblyName != null && this.AssemblyName.Length > 0)
                {
                    containingAssembly = Assembly.Load(this.AssemblyName);
                }
                else
                {
                    //Not specified, use the containing assembly
                    containingAssembly = Assembly.GetCallingAssembly();
                }

                //Go get the SharePoint event class
                if (containingAssembly != null)
                {
                    Type eventType = null;
                    //Check if the type is specified, use it if it is. If not use the base.
                    if (this.SharePointEventClass != null && this.SharePointEventClass.Length > 0)
                    {
                        // GetType returns null for an unknown class name, and that leads to the
                        // error thrown below.
                        eventType = containingAssembly.GetType(this.SharePointEventClass);
                    }
                    else
                    {
                        eventType = typeof(Event);
                    }
                    //Make sure we got a type
                    if (eventType != null)
                    {
                        // The event class needs a constructor taking the collection, the row and
                        // the new-row flag; otherwise CreateInstance throws.
                        eventClass = (Event)Activator.CreateInstance(eventType,
                            new object[] { ParentCollection, Row, bNewDSRow });
                    }
                    else
                    {
                        throw new Exception(ResourceText.GetString(ResourceText.IDs.ERR_UNABLE_TO_LOCATE_CLASS) + AssemblyName + "->" + SharePointEventClass);
                    }
                }
                else
                {
                    throw new Exception(ResourceText.GetString(ResourceText.IDs.ERR_UNABLE_TO_LOCATE_ASSEMBLY) + AssemblyName);
                }
            }
            catch
            {
                throw;
            }
            return eventClass;
        }
		#endregion
		
		#region Public Methods

		/// <summary>
		/// Evaluates whether or not this event is applicable for the provided Platform version.
		/// </summary>
		/// <param name="PlatformVersion"></param>
		public void TestIfEventIsApplicable(Version PlatformVersion)
		{
			// Both limits include their own value: a platform version equal to a limit passes.
			if (PlatformVersion < LowerVersionLimit)
			{
				throw new ReplicatorException(ResourceText.GetString(ResourceText.IDs.SHAREPOINT_VERSION_NOT_MATCHING_MINIMUM, PlatformVersion, LowerVersionLimit), ReplicatorException.Level.Error);
			}
			if (PlatformVersion > UpperVersionLimit)
			{
				throw new ReplicatorException(ResourceText.GetString(ResourceText.IDs.SHAREPOINT_VERSION_NOT_MATCHING_MAXIMUM, PlatformVersion, UpperVersionLimit), ReplicatorException.Level.Error);
			}
		}
		/// <summary>
		/// 2010 only, should identify if a package that wraps
		/// this event would need a hook defined to call it or not
		/// i.e. KPIs and Service Apps do not, SharePoint list events do
		/// </summary>
		public bool RequiresHooks
		{
			get
			{
				return this.Row.RequiresHooks;
			}
		}

		/// <summary>
		/// 2010 only, identifies what should be returned from events
		/// that inherit from this event.  I.E. List, List Item, KPI, Service App etc.
		/// </summary>
		public PackageFormat PackageFormats
		{
			get
			{
				if (!_packageFormats.HasValue)
				{
					// The stored value goes through its string form and is parsed ignoring case,
					// so it may be either a name or a number; a value that cannot be parsed throws
					// here each time it is read.
					_packageFormats = (PackageFormat)Enum.Parse(typeof(PackageFormat), this.Row.PackageFormats.ToString(), true);
				}
				return _packageFormats.Value;			    
			}
		}

		#endregion

		#region Object Overriding

		/// <summary>
		/// Standard database object delete function.
		/// </summary>
		public override void Delete()
		{
			base.Delete();
		}
		#endregion

		#region Class Enumerators

		public enum ReplicatorEventType
		{
			System = 0,
			SharePoint = 1
		}

		/// <summary>
		/// Event codes that callers name directly and that have no class of their own.
		/// </summary>
		public enum Events
		{
			/// <summary>
			/// Sub event code of items in the Bamboo list rollup configuration list.
			/// </summary>
			BambooListRollup = 14,
			/// <summary>
			/// List item event a map selects to replicate personalized client-side web parts of pages.
			/// </summary>
			PersonalizeClientsideWebpart = 9040
		}

		/// <summary>
		/// Sub event codes of list item events: they choose the entity, mapper and controller of an
		/// item by the kind of item. 1 is a document library item (ListEvent sets it), 2 a video set
		/// (the document set mapper keys on it); 10 to 12 belong to ListItemEvent.SubEvents.
		/// </summary>
		public enum SubEvents
		{
			DocumentAdd = 1,
			VIDEO_SET_ENTITY = 2,
			DOC_SET_ENTITY = 3,
			PAGE_ADD = 4,
			DiscussionBoardFolder = 5,
			DiscussionBoardMessage = 6,
			Issue = 7,
			DataConnectionLibraryItemEntity = 8,
			NewsfeedItemEntity = 9,
			NintexFormListItemEntity = 13
		}

		public enum VersionMatch
		{
			/// <summary>
			/// Applies to any SharePoint version (default)
			/// </summary>
			Any = 0,
			/// <summary>
			/// Applies to a major version of SharePoint
			/// </summary>
			Major = 1,
			/// <summary>
			/// Applies to a minor version of SharePoint (service pack)
			/// </summary>
			Minor = 2,
			/// <summary>
			/// Applies to any version of SharePoint greater than the one specified (not implmented)
			/// </summary>
			TargetGreater = 3
		}
		#endregion
	}
}
