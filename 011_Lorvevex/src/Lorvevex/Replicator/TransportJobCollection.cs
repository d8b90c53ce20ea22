/*
 * Holds TransportJob objects keyed by Guid in a dictionary, each wrapping a row of a
 * TransportJobsDS dataset. Rows are read through TransportJobsDAL for the parent engine's name,
 * turned into jobs in loadArray, and written back in saveState, which swaps in the dataset the DAL
 * returns. Add creates a placeholder row filled with sentinel values. The Guid indexer serves
 * cached jobs and otherwise fetches one job from the database, importing its row into the local
 * dataset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	public class TransportJobCollection : DatabaseCollection
	{
		private ReplicationEngine _replicationEngine;
		private TransportJobsDS _dsTransportJobs;
		
		internal TransportJobCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
			: base(Replicator, Database, ParentObject)
		{

		}

		/// <summary>
		/// Uses the parameterless base constructor, so no Replicator, database or parent object is
		/// passed to the base here.
		/// </summary>
		internal TransportJobCollection(ReplicationEngine ReplicationEngine)
			: base()
		{
			_replicationEngine = ReplicationEngine;
		}

        protected override ICollection createCollectionContainer()
		{
            return new Dictionary<Guid, TransportJob>();
		}

		/// <summary>
		/// The cast holds because createCollectionContainer supplies this dictionary type.
		/// </summary>
		private Dictionary<Guid, TransportJob> _transportDictionary
		{
			get { return (Dictionary<Guid, TransportJob>)collectionContainer; }
		}

		protected override void retrieveRowsFromDB()
		{
			TransportJobsDAL dal = new TransportJobsDAL(this.Replicator, this.ReplicatorDatabase);
			using (dal)
			{
                // Needs the parent object to be a ReplicationEngine, since Engine casts
                // _ParentObject.
                _dsTransportJobs = dal.GetAllBitsJobs(this.Engine.Name);
			}
		}

		internal override void loadArray()
		{
			base.loadArray();
			foreach (TransportJobsDS.TransportJobsRow row in _dsTransportJobs.TransportJobs)
			{
				TransportJob transportJob = new TransportJob(this, row, false);
				this.addObject(transportJob);
			}
		}

		/// <summary>
		/// With a duplicate Id the first job added is kept and later ones are dropped without
		/// error.
		/// </summary>
		internal override void addObject(BaseObject Object)
		{
			TransportJob transportJob = (TransportJob)Object;
			if (!_transportDictionary.ContainsKey(transportJob.Id))
                _transportDictionary[transportJob.Id] = transportJob;
		}

		public TransportJob Add(string EngineName)
		{
			// Creates an empty dataset when nothing was loaded from the database, so Add works
			// before any retrieval.
			if (_dsTransportJobs == null)
				_dsTransportJobs = new TransportJobsDS();

			TransportJobsDS.TransportJobsRow row = _dsTransportJobs.TransportJobs.NewTransportJobsRow();

			// Every placeholder starts with Guid.Empty as its Id.
			row.Id							= Guid.Empty;
            row.DisplayName                 = string.Empty;
			row.EngineName					= EngineName;
            row.QueueItemId                 = Guid.Empty;
            row.TransportMode               = (int)Server.TransportMode.BITS;            
            row.Owner                       = string.Empty;
            row.Description                 = string.Empty;
            row.State                       = (int)TransportJob.TransportStates.TRANSPORT_JOB_STATE_INVALID;
            row.RawState                    = string.Empty;
            row.JobType                     = (int)TransportJob.TransportTypes.Download;
            row.Priority                    = string.Empty;
            // MinValue marks counts that are not yet known, here and in the file and error counts
            // below.
            row.BytesTotal                  = Int64.MinValue;
            row.BytesTransferred            = Int64.MinValue;            

            // SqlDateTime.MinValue is the earliest value a SQL Server datetime column can hold,
            // unlike DateTime.MinValue.
            row.CreationTime                = SqlDateTime.MinValue.Value;
            row.ModificationTime            = row.CreationTime;
            row.TransferCompletionTime      = row.CreationTime;
            row.FilesTransferred            = Int32.MinValue;
            row.FilesTotal                  = Int32.MinValue;
            row.ErrorCount                  = Int32.MinValue;
            row.ErrorMessage                = string.Empty;
            row.Action                      = (int)TransportJob.TransportActionTypes.None;

            var temp = new TransportJob(this, row, true);
			addObject(temp);

            return temp;
		}

		/// <summary>
		/// Like Table, this requires _dsTransportJobs to be set by retrieval, Add or the Guid
		/// indexer.
		/// </summary>
		internal override DataRow createNewRow()
		{
			return _dsTransportJobs.TransportJobs.NewTransportJobsRow();
		}

		internal override DataTable Table
		{
			get { return _dsTransportJobs.TransportJobs; }
		}

		/// <summary>
		/// Skips the database write when updates are not allowed or no dataset exists, but
		/// base.saveState runs in every case.
		/// </summary>
		internal override void saveState()
		{
			if (this.IsUpdateOK && _dsTransportJobs != null)
			{
				TransportJobsDAL dal = new TransportJobsDAL(this.Replicator, this.ReplicatorDatabase);
				using (dal)
				{
					_dsTransportJobs = dal.UpdateTransportJobs(_dsTransportJobs);
				}
			}
			base.saveState();
		}

		public TransportJob this[int index]
		{
			// ElementAt walks the dictionary's enumeration order each call, so indexing is linear
			// in the job count.
			get { return _transportDictionary.Values.ElementAt(index); }
		}

        public TransportJob this[Guid JobId]
        {
            get
            {
                TransportJob job = null;

                // A miss goes to the database by id; a found row is copied into the local dataset
                // and cached, and no row raises KeyNotFoundException.
                if (_transportDictionary.ContainsKey(JobId))
                {
                    job = _transportDictionary[JobId];
                }
                else
                {
                    TransportJobsDAL dal = new TransportJobsDAL(this.Replicator, this.ReplicatorDatabase);
                    TransportJobsDS dsJob;
                    using (dal) { dsJob = dal.getTransportJobsEngineById(null, JobId); }

                    if (dsJob.TransportJobs.Count > 0)
                    {
                        if (_dsTransportJobs == null)
                            _dsTransportJobs = new TransportJobsDS();
                        _dsTransportJobs.TransportJobs.ImportRow(dsJob.TransportJobs[0]);
                        // ImportRow appends, so the copied row is the table's last row and the new
                        // job wraps that copy, not the fetched one.
                        job = new TransportJob(this, _dsTransportJobs.TransportJobs[_dsTransportJobs.TransportJobs.Count - 1], true);
                        _transportDictionary[JobId] = job;
                    }
                    else
                    {
                        throw new KeyNotFoundException();
                    }
                    
                }
                return job;
            }
        }

		public ReplicationEngine Engine
		{
			get { return (ReplicationEngine)this._ParentObject; }
		}

		/// <summary>
		/// Only a disposing call releases the dataset and reaches base.Dispose, yet _disposed is
		/// set either way, so a later disposing call does nothing.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{

			if (!this._disposed)
			{
				if (Disposing)
				{
					this._dsTransportJobs = null;
					base.Dispose(Disposing);
				}
			}
            _disposed = true;
		}
	}
}
