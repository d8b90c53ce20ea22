using Brabefen.Entities;

using Microsoft.SharePoint;
using Brabefen;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	///		Encapsulated the contents of an item stored in a document library on a SharePoint site
	/// </summary>
	public class WebFileEntity : ReplicatorListItemEntity
	{
		#region Constructors

		/// <summary>
		/// Default Constructor
		/// </summary>
		public WebFileEntity()
		{
		}

		#endregion
	}
}
