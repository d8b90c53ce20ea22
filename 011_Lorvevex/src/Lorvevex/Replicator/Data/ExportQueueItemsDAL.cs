/*
 * Loads export queue items from an XML file into a typed dataset and writes a dataset back out as
 * XML; no database call is made, even though the base class is given a database.
 */
using Brabefen.Replicator;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using System;

namespace Lorvevex.Replicator.Data
{
    internal class ExportQueueItemsDAL : BaseDAL
    {
        public ExportQueueItemsDAL(Replicator Replicator, Database Database)
            : base(Replicator, Database) { }

        public ExportQueueItemsDS GetAllExportQueueItems(string ImportPath)
        {
            try
            {
                ExportQueueItemsDS dsExportQueueItems = new ExportQueueItemsDS();
                // A null or empty path skips reading, so the caller gets an empty dataset instead
                // of an error.
                if (ImportPath != null && ImportPath != string.Empty)
                    dsExportQueueItems.ReadXml(ImportPath);
                return dsExportQueueItems;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public ExportQueueItemsDS UpdateExportQueueItems(string ManifestPath, ExportQueueItemsDS dsExportQueueItems)
        {
            try
            {
                // WriteXml replaces any existing file at ManifestPath, and the same dataset
                // instance is handed back.
                dsExportQueueItems.WriteXml(ManifestPath);
                return dsExportQueueItems;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
