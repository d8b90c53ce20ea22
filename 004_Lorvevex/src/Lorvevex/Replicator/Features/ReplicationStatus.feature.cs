/*
 * A SharePoint text field that shows the status of the most recently replicated event for one
 * item. The stored value is a semicolon-separated key of web application id, web id, list id and
 * item id. GetFieldValue parses that key and passes it, with the web URL captured at construction,
 * to ReplicatedEventsDAL.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.DirectoryServices;



namespace Lorvevex.Replicator.Features
{
    public class ReplicationStatusField : Microsoft.SharePoint.SPFieldText
    {
        private string _urlSPWeb;

        public ReplicationStatusField(Microsoft.SharePoint.SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            // Kept so the status lookup can be given the URL of the web that owns the field
            // collection.
            _urlSPWeb = fields.Web.Url;
        }

        public ReplicationStatusField(Microsoft.SharePoint.SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {

        }

        public override object GetFieldValue(string value)
        {
            // Each part is parsed in its own try so that a missing or malformed part keeps its
            // default. For example, "g1;g2" leaves listId as Guid.Empty and itemId as -1, because
            // idparts[2] throws and the exception is swallowed.
            string[] idparts = (value ?? string.Empty).Split(';');
            Guid webApplicationId = Guid.Empty, webId = Guid.Empty, listId = Guid.Empty;
            int itemId = -1;
            try
            {
                webApplicationId = new Guid(idparts[0]);
            }
            catch { }
            try
            {
                webId = new Guid(idparts[1]);
            }
            catch { }
            try
            {
                listId = new Guid(idparts[2]);
            }
            catch { }
            try
            {
                itemId = Convert.ToInt32(idparts[3]);
            }
            catch { }

            string status = string.Empty;
            // The lookup runs inside the elevated delegate, and its result reaches the outer
            // method through the captured status variable.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(
               delegate()
               {
                ReplicatedEventsDAL repEventsDal = new ReplicatedEventsDAL();
                status = repEventsDal.RetrieveMostRecentReplicatedEventStatus(webApplicationId, webId, listId, itemId, _urlSPWeb);
            }
            );
                    
            // A null status from the lookup is turned into an empty string, so this method never
            // returns null.
            if (string.IsNullOrEmpty(status))
                return string.Empty;
            else
                return status;
        }
    }
}
