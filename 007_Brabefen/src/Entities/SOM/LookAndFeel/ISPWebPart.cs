/*
 * Exposes a web part's view, zone, order, flags and validity as read-only values.
 * SetWebPartProperties writes these values along with a user id and level, and
 * GetWebPartProperties returns another ISPWebPart for a given id and level.
 */
using Brabefen.Replicator.Entities;
using System;

namespace Brabefen.Entities.SOM.LookAndFeel
{
	public interface ISPWebPart
	{
		string View
		{
			get;
		}

		int BaseViewID
		{
			get;
		}

		string DisplayName
		{
			get;
		}

		int Type
		{
			get;
		}

		string ZoneID
		{
			get;
		}

		int PartOrder
		{
			get;
		}

		int Flags
		{
			get;
		}

		bool IsValid
		{
			get;
		}

		void SetWebPartProperties(ReplicatorWebEntity Web, Guid WebPartID, int BaseViewId, string ViewText, string ZoneID, int PartOrder, int UserID, int Flags, int Level);

		ISPWebPart GetWebPartProperties(ReplicatorWebEntity Web, Guid WebPartID, int Level);
	}
}
