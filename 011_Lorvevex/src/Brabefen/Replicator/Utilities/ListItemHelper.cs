using Microsoft.SharePoint;

namespace Brabefen.Replicator.Utilities
{
	/// <summary>
	/// Helpers for list items in SharePoint.
	/// </summary>
	public class ListItemHelper
	{
		internal static ListItemHelper getListItemHelper()
		{
			return new ListItemHelper();
		}
        /// <summary>
        /// Determine if an SPFolder object is treated as a folder rather than a discussion thread.
        /// </summary>
        /// <param name="folder">
        /// The SPFolder object to check.
        /// </param>
        /// <returns>
        /// FALSE if the content type of the folder's item is derived from the discussion content type.
        /// TRUE for everything else.
        /// </returns>
        public virtual bool IsFolder(SPFolder folder)
        {
            bool isFolder = true;

            // IsChildOf also matches the Discussion content type itself, so any item whose type is
            // Discussion or derives from it counts as a thread. Reading folder.Item.ContentType
            // needs a folder that has a list item.
            if (folder.Item.ContentType.Id.IsChildOf(SPBuiltInContentTypeId.Discussion))
            {
                isFolder = false;
            }

            return isFolder;
        }
	}
}
