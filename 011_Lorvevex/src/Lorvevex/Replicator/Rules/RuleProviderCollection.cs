/*
 * Holds the rule providers of one publish server, backed by a typed dataset and mirrored in an
 * ArrayList of RuleProvider objects. retrieveRowsFromDB fills the dataset through the DAL using
 * the parent server's ID, and loadArray then wraps each row, so it must follow a retrieval. Add
 * builds a new row, wraps it and appends it to the list. saveState pushes the dataset through the
 * DAL and keeps the dataset it returns. The lookups scan the list in order and return the first
 * match, or null if none matches.
 */
using System;
using System.Collections;
using Lorvevex.Replicator.Data;
using System.Data;
using Brabefen;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.Rules
{
    [Serializable]
    public class RuleProviderCollection : DatabaseCollection
	{
        #region Class member data

        /// <summary>
        /// Shared by every member. It is set by retrieveRowsFromDB, created on demand by Add and
        /// replaced by saveState. Table and createNewRow dereference it, so they throw while it is
        /// still null.
        /// </summary>
        private RuleProvidersDS _dsRuleProviders = null;

        #endregion

        #region Constructors
		internal RuleProviderCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject)
		{
		}
		#endregion

		#region Properties

        protected PublishServer PublishServer
		{
			// The parent must be a PublishServer, or the cast throws InvalidCastException.
			get { return (PublishServer)_ParentObject; }
		}

		#endregion

		#region Overridden methods

		protected override ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		protected override void retrieveRowsFromDB()
		{
		    using (RuleProvidersDAL dal = new RuleProvidersDAL(this.Replicator, ReplicatorDatabase))
		    {
		        // Only rows for this server's ID are fetched, and they replace any dataset already
		        // held.
		        _dsRuleProviders = dal.GetAllRuleProviders(this.PublishServer.ID);
		    }
		}

		internal override void loadArray()
        {
            base.loadArray();
            // Rows loaded from the database are wrapped with false as the third argument, while
            // Add and internalAdd pass true.
            foreach (RuleProvidersDS.RuleProvidersRow row in _dsRuleProviders._RuleProviders)
            {
                RuleProvider RuleProvider = new RuleProvider(this, row, false);
                addObject(RuleProvider);
            }

        }

		#endregion

		#region Public Methods

		public RuleProvider Add(
			Guid VirtualServerID,
			Guid ProviderId,
			RuleProvider.RuleProviderType ProviderType,
			int UIOrder,
			string Name,
			string AssemblyName,
			string ClassName,
			ReplicationDirection ProcessLocation,
			RuleProvider.RuleProviderScope Scope,
			Rule.RuleMode Mode,
			string UserControlName)
		{
			// A collection that was never read from the database gets an empty dataset here, so
			// Add still has a table to make rows from.
			if (_dsRuleProviders == null)
			{
				_dsRuleProviders = new RuleProvidersDS();
			}

			// NewRuleProvidersRow only creates a row with the table's schema. This method does not
			// attach it to the table itself.
			RuleProvidersDS.RuleProvidersRow row = _dsRuleProviders._RuleProviders.NewRuleProvidersRow();
			row.VirtualServerId = VirtualServerID; 
			row.ProviderId = ProviderId; 
            row.ProviderType = (short)ProviderType;
			// The cast is unchecked, so a UIOrder above 32767 wraps. For example, 40000 becomes
			// -25536.
			row.UIOrder = (short)UIOrder; 
			row.Name = Name; 
			row.AssemblyName = AssemblyName; 
			row.ClassName = ClassName; 
            row.ProcessLocation = (short)ProcessLocation;
            row.Scope = (short)Scope;
            row.Mode = (short) Mode;
			row.UserControlName = UserControlName; 

			RuleProvider RuleProvider = new RuleProvider(this, row, true);
			addObject(RuleProvider);
			return RuleProvider;
		}

		internal override void addObject(BaseObject Object)
        {
			// This relies on the container being an IList, which createCollectionContainer
			// guarantees by returning an ArrayList.
			IList MyCollectionContainer = (IList)collectionContainer;
		    MyCollectionContainer.Add(Object);
        }

        /// <summary>
        /// Builds a detached row and provider but never calls addObject, so the result is not in
        /// this collection. A null argument yields a new random ProviderId with defaults.
        /// </summary>
        protected RuleProvider internalAdd(RuleProvider RuleProvider)
		{
			RuleProvidersDS.RuleProvidersRow row = _dsRuleProviders._RuleProviders.NewRuleProvidersRow();
            if (RuleProvider == null)
            {
                row.ProviderId = Guid.NewGuid();
                row.ProviderType = (short)RuleProvider.RuleProviderType.Unknown;
                row.Name = string.Empty;
                row.AssemblyName = string.Empty;
                row.ClassName = string.Empty;
                row.ProcessLocation = (short)ReplicationDirection.Outbound;
                row.Scope = (short) RuleProvider.RuleProviderScope.AllPublications;
                row.Mode = (short)Rule.RuleMode.Both;
            }
            else
            {
                row.ProviderId = RuleProvider.ProviderId;
                row.ProviderType = (short)RuleProvider.ProviderType;
                row.Name = RuleProvider.Name;
                row.AssemblyName = RuleProvider.AssemblyName;
                row.ClassName = RuleProvider.ClassName;
                row.ProcessLocation = (short)RuleProvider.ProcessLocation;
                row.Scope = (short) RuleProvider.Scope;
                row.Mode = (short)RuleProvider.Mode;
            }

            RuleProvider MyRuleProvider = new RuleProvider(this, row, true);

			return MyRuleProvider;
		}

        internal override DataRow createNewRow()
        {
            return _dsRuleProviders._RuleProviders.NewRuleProvidersRow();
        }

        internal override DataTable Table
        {
            get { return _dsRuleProviders._RuleProviders; }
        }

        internal override void saveState()
        {
            // The save is skipped when updates are not allowed or no dataset exists.
            // base.saveState runs in either case.
            if (IsUpdateOK && _dsRuleProviders != null)
            {
                RuleProvidersDAL dal = new RuleProvidersDAL(this.Replicator, ReplicatorDatabase);
                using (dal)
                {
                    _dsRuleProviders = dal.UpdateRuleProviders(_dsRuleProviders);
                }
            }
            base.saveState();
        }

		public RuleProvider GetRuleProviderByID(Guid RuleProviderID)
		{
			RuleProvider MyRuleProvider = null;

			// A linear scan over the list, so the first provider with the ID wins.
			foreach(RuleProvider RuleProvider in this)
			{
                if (RuleProvider.ProviderId == RuleProviderID)
				{
					MyRuleProvider = RuleProvider;
					break;
				}
			}

			return MyRuleProvider;
		}

		public RuleProvider GetRuleProviderByType(Type RuleProviderType)
		{
			RuleProvider MyRuleProvider = null;

			foreach(RuleProvider RuleProvider in this)
			{
                // An exact, case-sensitive match against the type's full name, such as
                // "Ns.MyRule". It never matches a provider whose ClassName is only the short name.
                if (RuleProvider.ClassName == RuleProviderType.FullName)
				{
					MyRuleProvider = RuleProvider;
					break;
				}
			}

			return MyRuleProvider;
		}

		public RuleProvider GetRuleProviderByType(string RuleProviderType)
		{
			RuleProvider MyRuleProvider = null;

			foreach(RuleProvider RuleProvider in this)
			{
                // Both sides are lowercased, so "ns.myrule" matches "Ns.MyRule". A null ClassName
                // or argument throws NullReferenceException.
                if (RuleProvider.ClassName.ToLower() == RuleProviderType.ToLower())
				{
					MyRuleProvider = RuleProvider;
					break;
				}
			}

			return MyRuleProvider;
		}

        public ArrayList GetProvidersByType(RuleProvider.RuleProviderType ProviderType)
		{
			// Always returns a new list, empty rather than null when no provider has the type.
			ArrayList MyRuleProviders = new ArrayList();

			foreach(RuleProvider RuleProvider in this)
			{
				if(RuleProvider.ProviderType == ProviderType)
				{
					MyRuleProviders.Add(RuleProvider);
				}
			}

			return MyRuleProviders;

		}

        #endregion

        #region Properties and indexers

        public RuleProvider this[int index]
		{
			// An index outside the list throws ArgumentOutOfRangeException from the ArrayList.
			get { return (RuleProvider)((IList)collectionContainer)[index]; }
		}

		public RuleProvider this[string Name]
		{
			get
			{
				RuleProvider MyRuleProvider = null;
				
				foreach(RuleProvider RuleProvider in this)
				{
					// Names are compared after uppercasing, so lookup ignores case. A null Name
					// argument throws.
					if (RuleProvider.Name.ToString().ToUpper() == Name.ToUpper())
					{
						MyRuleProvider = RuleProvider;
						break;
					}
				}

				return MyRuleProvider;
			}
		}

		#endregion
	}
}
