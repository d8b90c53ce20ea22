using Brabefen.Entities;
using Brabefen.Entities.SOM;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	/// FolderEntity describes a virtual folder in a SharePoint document library.
	/// </summary>
	public class ReplicatorFolderEntity : ReplicatorListItemEntity, IFolderEntity
	{
		#region Construction
		/// <summary>
		/// Create an instance of FolderEntity.
		/// </summary>
		public ReplicatorFolderEntity() {}
		#endregion

		#region IContainerEntity Members
		public override LogicalContainerType LogicalContainerType { get { return LogicalContainerType.DocumentLibrary; } }

		public override bool IsContainer { get { return true; } }
		#endregion

		#region IServerEntity Members

		public override ReplicatorListEntity ParentList
		{
			get 
			{
				//ParentEntity on a list entity would be a connection
				if (ParentEntity is ReplicatorListEntity)
				{
					return (ReplicatorListEntity)this.ParentEntity;
				}
				
				return ((ReplicatorFolderEntity)ParentEntity).ParentList;
			}
		}
		#endregion
	}
}
