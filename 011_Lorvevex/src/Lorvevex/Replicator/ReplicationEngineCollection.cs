/*
 * Keeps replication engine objects in a list, filled from the engine status dataset that
 * WorkListDAL returns. retrieveRowsFromDB stores that dataset and loadArray turns each of its rows
 * into a ReplicationEngine, so retrieval has to happen before loading. Engines are looked up by
 * position or by name. RegisterEngine writes to the config database only for a name not already
 * held, while UnregisterEngine goes to the database and telemetry only.
 */
using System;
using System.Collections;
using System.Data;
using Brabefen.Diagnostics;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	public class ReplicationEngineCollection : DatabaseCollection
	{
		private ReplicationEnginesDS _dsReplicationEngines;

		internal ReplicationEngineCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
			: base(Replicator, Database, ParentObject)
		{ }

        protected override ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		protected override void retrieveRowsFromDB()
		{
            WorkListDAL dal = new WorkListDAL(this.Replicator, this.ReplicatorDatabase);
			using (dal)
			{
				_dsReplicationEngines = dal.RetrieveReplicationEngineStatus();
			}
		}

		internal override void loadArray()
		{
			base.loadArray();
			foreach (ReplicationEnginesDS.ReplicationEnginesRow row in _dsReplicationEngines.ReplicationEngines)
			{
				ReplicationEngine engine = ReplicationEngine.Create(this.Replicator, this, row, false);
				this.addObject(engine);
			}
		}

		internal override void addObject(BaseObject Object)
		{
            ((IList)this.collectionContainer).Add(Object);
		}

		public ReplicationEngine this[int index]
		{
            get { return (ReplicationEngine)((IList)this.collectionContainer)[index]; }
		}

		/// <summary>
		/// Linear search using case-sensitive ordinal string equality; with duplicate names the
		/// first in list order wins, and no match returns null.
		/// </summary>
		public ReplicationEngine this[string EngineName]
		{
			get
			{
				foreach (ReplicationEngine engine in this.collectionContainer)
				{
					if (engine.Name == EngineName)
						return engine;
				}

			    return null;
			}
		}

		/// <summary>
		/// Only valid after retrieveRowsFromDB has set _dsReplicationEngines, as is Table below.
		/// </summary>
		internal override DataRow createNewRow()
		{
			return _dsReplicationEngines.ReplicationEngines.NewReplicationEnginesRow();
		}

		internal override DataTable Table
		{
			get { return _dsReplicationEngines.ReplicationEngines; }
		}        

		public void RegisterEngine(string EngineName, TimeSpan PingTolerance, ReplicationEngine.EngineState engineState)
		{
			// The null check means an engine already loaded into this list is never re-registered
			// in the database.
			ReplicationEngine engine = this[EngineName];
			if (engine == null)
			{
                WorkListDAL dal = new WorkListDAL(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
				using (dal)
				{
					dal.RegisterReplicationEngine(EngineName, PingTolerance, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), (int)engineState);
				}
				// This engine is created from the name alone, not from a dataset row, so Table
				// gains no row for it.
				engine = ReplicationEngine.Create(this.Replicator, EngineName);
				this.addObject(engine);
			}
			// Telemetry runs on every call, including when the engine was already registered.
			var local = Microsoft.SharePoint.Administration.SPFarm.Local;
			ReplicatorTelemetry.RegisterEngine(local.BuildVersion.ToString());
		}

		public void UnregisterEngine(string EngineName)
		{
            WorkListDAL dal = new WorkListDAL(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
			using (dal)
			{
				// The engine object stays in this collection's list; only the database and
				// telemetry are updated.
				dal.UnregisterReplicationEngine(EngineName);
			}
			ReplicatorTelemetry.UnregisterEngine();
		}
	}
}
