/*
 * Declares, nested in DataConnectionLibraryItem, the ConnectionTypes enum, whose seven connection
 * kinds carry explicit numbers 0 through 6, so each name keeps the same stored integer.
 */
using System.Data.OleDb;
using System.Security.Principal;
using Brabefen;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.SharePointEntities
{
    public class DataConnectionLibraryItem
    {
        public enum ConnectionTypes
        {
            SharePointList = 0,
            SharePointLibrary = 1,
            Database = 2,
            XmlQuery = 3,
            XmlSubmit = 4,
            WebService = 5,
            Rest = 6
        }
    }
}
