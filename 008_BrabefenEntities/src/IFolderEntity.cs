using System;

namespace Brabefen.Entities
{
    /// <summary>
    /// A folder of a list: a list item that holds other items.
    /// </summary>
    public interface IFolderEntity : IListItemEntity
    {
        #region Properties

        /// <summary>
        /// Server relative path of the folder that holds this one.
        /// </summary>
        string FolderPath { get; set; }

        #endregion
    }
}
