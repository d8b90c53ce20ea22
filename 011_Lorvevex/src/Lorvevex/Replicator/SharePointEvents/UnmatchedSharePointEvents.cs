using System;
using System.Collections;
using System.Collections.Generic;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.SharePointEvents
{
	/// <summary>
	/// The captured events of one publish server that no map has taken yet, oldest first, as the
	/// event matching walks them.
	/// </summary>
	public class UnmatchedSharePointEvents : EventCollection
	{
		#region Construction
		public UnmatchedSharePointEvents(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, PublishServer PublishServer)
			: base(Replicator, Database, PublishServer, PublishServer)
		{
		}
		#endregion

		#region Properties
		protected override void retrieveRowsFromDB()
		{
			EventsDAL dal = new EventsDAL(this.Replicator, this.ReplicatorDatabase);
			using (dal)
			{
				// All unmatched events, not only those waiting for pre-processing: the matching
				// pre-processes each event itself.
				this._dsEvents = dal.GetAllUnmatchedSharePointEvents(_publishServer.ID, false);
			}
		}

		/// <summary>
		/// The events in load order, typed, so callers can walk them as events.
		/// </summary>
		public new IEnumerator<Event> GetEnumerator()
		{
			IEnumerator events = base.GetEnumerator();
			while (events.MoveNext())
			{
				yield return (Event)events.Current;
			}
		}
		#endregion
	}
}
