/*
 * Reads and writes stored properties of one web part on one site at a given level, through two
 * stored procedures. GetWebPartProperties returns the rows as a typed SharePointWebPartsDS, while
 * UpdateWebPartProperties sends its values directly as parameters with no dataset. Both log a
 * SqlException as a warning when the settings allow it and rethrow it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    internal class SharePointWebPartsDAL : BaseDAL
    {
        /// <summary>
        /// The instance passed as PresentationPublisher becomes the base Replicator, which the
        /// catch blocks read for the logging setting.
        /// </summary>
        public SharePointWebPartsDAL(Lorvevex.Replicator.Replicator PresentationPublisher, Lorvevex.Common.Databases.Database Database) : base(PresentationPublisher, Database) { }


        internal SharePointWebPartsDS GetWebPartProperties(Guid SiteID, Guid WebPartID, int Level)
        {
            try
            {
                var ds = new SharePointWebPartsDS();

                // SiteID, WebPartID and Level are sent by name, and the result fills only the
                // SharePointWebParts table.
                SqlHelper.FillDataset(this.Connection, CommandType.StoredProcedure, "proc_LorvevexPresentationPublisherGetWebPartProperties",
                    ds, new string[] { ds.SharePointWebParts.TableName }, new SqlParameter("@SiteID", SiteID), new SqlParameter("@WebPartID", WebPartID), new SqlParameter("@Level", Level));

                return ds;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }

        internal void UpdateWebPartProperties(Guid SiteID, Guid WebPartID, int BaseViewID, string View, string ZoneID, int PartOrder, int UserID, int Flags, int Level)
        {
            try
            {
                // All nine values travel as named parameters. SiteID, WebPartID and Level are the
                // same three arguments GetWebPartProperties takes.
                SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexPresentationPublisherUpdateWebPartProperties",
                    new SqlParameter("@SiteID", SiteID), new SqlParameter("@WebPartID", WebPartID), new SqlParameter("@BaseViewID", BaseViewID),
                    new SqlParameter("@View", View), new SqlParameter("@ZoneID", ZoneID), new SqlParameter("@PartOrder", PartOrder),
                    new SqlParameter("@UserID", UserID), new SqlParameter("@Flags", Flags), new SqlParameter("@Level", Level));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    ReplicatorException.LogWarningException(ex);

                throw;
            }
        }
    }
}
