/*
 * InfoPath data adapter that derives from the entity-side type and can be built from an entity
 * instance by copying its Name and FolderURL.
 */
using System;
using System.Xml.Serialization;
using Brabefen;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using System.IO.Compression;


namespace Brabefen.Replicator.Utilities.InfoPath
{
    [Serializable()]
    public class DataAdapter : Brabefen.Replicator.Entities.InfoPath.DataAdapter
    {
        public DataAdapter() { }

        /// <summary>
        /// Copies just Name and FolderURL from the source.
        /// </summary>
        public DataAdapter(Brabefen.Replicator.Entities.InfoPath.DataAdapter DataAdapter)
        {
            this.Name = DataAdapter.Name;
            this.FolderURL = DataAdapter.FolderURL;
        }
    }
}
