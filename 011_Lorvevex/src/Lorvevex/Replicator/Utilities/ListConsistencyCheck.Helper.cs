/*
 * Checks, and optionally rebuilds, the display, edit and new form pages of SharePoint lists.
 * fixLists opens the site collection and web for a URL and points the shared SQL connection at
 * that site's content database. It then passes either one named list or every list of the web, and
 * optionally of its sub-webs, to fixForms. A list counts as bad when it has no forms, or when its
 * form schema XML lists a different number of FORM nodes than Forms.Count. With Fix set, and the
 * list bad or Force set, fixForm empties each form page, adds a fresh ListFormWebPart and patches
 * that part's WebParts row directly in SQL. fixForm therefore depends on fixLists having set the
 * connection first.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Data;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// The ListConsistencyCheckHelper object contains the help methods for the ListConsistencyCheck action.
    /// </summary>
    /// <remarks>
    /// The ListConsistencyCheckHelper object contains the help methods for the ListConsistencyCheck action.<br/>
    /// <br/>
    /// The intent of the action is to verify that the List and List Form Web Part meta data is sufficient.<br/>
    /// The verification focuses on the display, edit and new forms.
    /// 
    /// </remarks>
    public class ListConsistencyCheckHelper
    {
        /// <summary>
        /// Server and database are filled from the site's content database in fixLists. Nothing
        /// else in this class sets the credential and flag fields below, so the connection string
        /// uses integrated security with pooling on.
        /// </summary>
        string _SQLserverName;
        string _dbName;
        bool _useWindowsAuthentication = true;
        string _userName = string.Empty;
        string _password = string.Empty;
        bool _connectionPooling = true;

        /// <summary>
        /// Used by every SQL statement in fixForm; it has no connection string until fixLists
        /// assigns one.
        /// </summary>
        SqlConnection _connection = new SqlConnection();

        public ListConsistencyCheckHelper()
        {
        }
        /// <summary>
        /// This method checks and optionally fixes list and list form Web Part hiddne meta data.
        /// </summary>
        /// <param name="URL">The url to the list, web or site collection where inspection should be performed.</param>
        /// <param name="ListTitle">The title of the list on which to perform the analysis/fix.  ("" for all lists).</param>
        /// <param name="IncludeChildren">Whether to include any child webs in the analysis/fix.</param>
        /// <param name="Fix">Whether or not to actually fix list form meta data.  (False - just analyze)</param>
        /// <param name="Force">Whether to fix the list forms regardless of whether they need it or not </param>
        /// <remarks>
        /// This method checks and optionally fixes list and list form Web Part hiddne meta data.
        /// </remarks>
        public void FixLists(string URL, string ListTitle,bool IncludeChildren, bool Fix,bool Force)
        {
            fixLists(URL, ListTitle, IncludeChildren, Fix,Force);
        }

        internal void fixLists(string URL, string ListTitle, bool IncludeChildren, bool Fix, bool Force)
        {
            SPList spList = null;
            try
            {
                using (SPSite spSite = new SPSite(URL))
                {
                    string WebURL = URL;
                    int IndexOfChar = -1;
                    IndexOfChar = WebURL.IndexOf(spSite.Url, StringComparison.OrdinalIgnoreCase);

                    if (IndexOfChar > -1 && (spSite.Url.ToUpper() != WebURL.ToUpper()))
                    {
                        WebURL = WebURL.Substring(IndexOfChar + spSite.Url.Length + 1, WebURL.Length - spSite.Url.Length - 1);
                    }
                    else
                    {
                        // The URL equals the site URL, or does not contain it, so the root web is
                        // opened.
                        WebURL = "";
                    }

                    using (SPWeb spWeb = spSite.OpenWeb(WebURL))
                    {

                        // Must run before any fixForm call, because the SQL statements there run
                        // on _connection.
                        _SQLserverName = spWeb.Site.ContentDatabase.Server;
                        _dbName = spWeb.Site.ContentDatabase.Name;
                        _connection.ConnectionString = ConnectionString;

                        try
                        {
                            // A null or empty title leaves spList null, which selects the
                            // whole-web pass below.
                            if (ListTitle != null && ListTitle.Length > 0)
                            {
                                spList = spWeb.Lists[ListTitle];
                            }
                        }
                        catch (Exception ex)
                        {
                            // A title the web does not have makes the Lists indexer throw; that
                            // error is rewrapped here with the requested title.
                            throw new Exception("Unable to locate List: (" + ListTitle + ") ERROR:" + ex.Message);
                        }
                        if (spList == null)
                        {
                            fixAllListForms(spWeb, IncludeChildren, Fix,Force);
                        }
                        else
                        {
                            ReplicatorWriteVerbose.WriteVerbose("  Web: " + spList.ParentWeb.Title + " - " + spList.ParentWeb.ServerRelativeUrl);
                            fixForms(spList, Fix,Force);
                        }

                    }
                }
            }
            catch
            {
                // Reports the failing list, or the requested title when no list was resolved, and
                // rethrows.
                Console.WriteLine("  List FAILED: " + (spList != null ? spList.Title : ListTitle));
                throw;
            }

        }
        /// <summary>
        /// Returns what checkForBadForms finds and throws on a null list. The title is logged only
        /// in analyze mode, because fixForms prints its own FIXED line when fixing.
        /// </summary>
        internal bool badForms(SPList List, bool Fix)
        {
            bool BadForms = false;
            if (List == null)
            {
                throw new Exception("Invalid List specified.");
            }
            if (checkForBadForms(List))
            {
                if (!Fix)
                {
                    ReplicatorWriteVerbose.WriteVerbose("    List: " + List.Title);
                }
                BadForms = true;
            }
            return BadForms;
        }
        /// <summary>
        /// Example: a schema with three FORM nodes while Forms.Count is 2 marks the list bad. The
        /// schema is uppercased before parsing, so the path "FORMS/FORM" must be written in upper
        /// case.
        /// </summary>
        internal bool checkForBadForms(SPList List)
        {
            bool BadForms = false;
            try
            {
                if (List.Forms == null || List.Forms.Count == 0)
                {
                    BadForms = true;
                }
                else
                {
                    System.Xml.XmlDocument xmlDocForms = new XmlDocument();
                    xmlDocForms.LoadXml(List.Forms.SchemaXml.ToUpper());
                    int Count = 0;
                    XmlNodeList nds = xmlDocForms.SelectNodes("FORMS/FORM");
                    foreach (XmlNode nd in nds)
                    {
                        Count++;
                    }
                    if (Count != List.Forms.Count)
                    {
                        BadForms = true;
                    }
                }
            }
            catch { };
            // True is only set as the last step of each branch, so any exception during the check
            // leaves this false and the list is treated as good.
            return BadForms;
        }
        /// <summary>
        /// Depth first: the lists of this web are processed first, then each sub-web is opened by
        /// index, recursed into and disposed once its subtree is done.
        /// </summary>
        internal void fixAllListForms(SPWeb spWeb, bool IncludeChildren, bool Fix, bool Force)
        {
            ReplicatorWriteVerbose.WriteVerbose("  Web: " + spWeb.Title + " - " + spWeb.ServerRelativeUrl);

            foreach (SPList SrcList in spWeb.Lists)
            {
                fixForms(SrcList, Fix, Force);
            }
            if (IncludeChildren)
            {
                for (int i = 0; i < spWeb.Webs.Count; i++)
                {
                    using (SPWeb spSubWeb = spWeb.Webs[i])
                    {
                        fixAllListForms(spSubWeb, IncludeChildren, Fix, Force);
                    }
                }
            }
        }
        /// <summary>
        /// Hidden lists are skipped. badForms runs before Force is tested, so bad lists are still
        /// logged when Force is set, and nothing changes unless Fix is true.
        /// </summary>
        internal void fixForms(SPList List, bool Fix, bool Force)
        {
            if (!List.Hidden)
            {
                if (badForms(List, Fix) == true || Force)
                {
                    if (Fix)
                    {
                        SPFile SrcFormFile = null;

                        // Takes the folder of the default view. Example: "/sites/a/Shared
                        // Documents/Forms/AllItems.aspx" becomes "/sites/a/Shared
                        // Documents/Forms/". A URL with no slash past position 0 falls back to
                        // "Lists/<title>/".
                        string FormURL = List.DefaultViewUrl;
                        try
                        {
                            int index = -1;
                            index = FormURL.LastIndexOf("/");
                            if (index > 0)
                            {
                                FormURL = FormURL.Substring(0, index + 1);
                            }
                            else
                            {
                                FormURL = "Lists/" + List.Title + "/";
                            }
                        }
                        catch
                        {
                        }

                        string xmlFormDef = List.Forms.SchemaXml;
                        // After uppercasing, the TYPE and URL attributes and the case labels below
                        // match in upper case, and FormURLfromDef is upper case too.
                        xmlFormDef = xmlFormDef.ToUpper();
                        XmlDocument xmlDocForms = new XmlDocument();
                        xmlDocForms.LoadXml(xmlFormDef);

                        XmlNodeList xmlnodes = xmlDocForms.SelectNodes("FORMS/FORM");
                        foreach (XmlNode nodeForm in xmlnodes)
                        {

                            string FormType = nodeForm.Attributes["TYPE"].Value.ToString();
                            string FormURLfromDef = nodeForm.Attributes["URL"].Value.ToString();
                            try
                            {
                                // The switch has no default, so an unrecognized TYPE is handled as
                                // a display form.
                                SPControlMode ControlMode = SPControlMode.Display;
                                switch (FormType)
                                {
                                    case "DISPLAYFORM":
                                        ControlMode = SPControlMode.Display;
                                        break;
                                    case "EDITFORM":
                                        ControlMode = SPControlMode.Edit;
                                        break;
                                    case "NEWFORM":
                                        ControlMode = SPControlMode.New;
                                        break;
                                }
                                // Removes the duplicate folder when both parts carry it. Example:
                                // folder ".../Shared Documents/Forms/" with "FORMS/DISPFORM.ASPX"
                                // gives ".../Forms/DISPFORM.ASPX" and not
                                // ".../Forms/FORMS/DISPFORM.ASPX".
                                if (FormURL.ToUpper().Contains("/FORMS") && FormURLfromDef.ToUpper().Contains("FORMS/"))
                                {
                                    FormURLfromDef = FormURLfromDef.Replace("FORMS/", "");
                                }

                                SrcFormFile = List.ParentWeb.GetFile(FormURL + FormURLfromDef);

                                try
                                {
                                    fixForm(SrcFormFile, List, ControlMode);
                                }
                                catch
                                {
                                    SrcFormFile = null;
                                    System.Threading.Thread.Sleep(2000);
                                    SrcFormFile = List.ParentWeb.GetFile(FormURL + FormURLfromDef);

                                    fixForm(SrcFormFile, List, ControlMode);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors are logged per form and the loop continues with the next
                                // form. The form URL is printed only when a file object is set.
                                if (SrcFormFile == null)
                                {
                                    Console.WriteLine("      ERROR: + " + ex.Message.ToString());
                                }
                                else
                                {
                                    Console.WriteLine("      ERROR on FORM: " + SrcFormFile.ServerRelativeUrl + " (ERROR)  ERROR: + " + ex.Message.ToString());
                                }
                            }

                        }
                        // Printed after the loop even when some forms logged errors.
                        Console.WriteLine("    List: " + List.Title + " (FIXED)");
                    }
                }
            }
        }

        internal void fixForm(SPFile SrcFormFile, SPList SrcList, SPControlMode ControlMode)
        {

            SPLimitedWebPartManager mgr = null;
            try
            {
                if (SrcList == null)
                {
                    Console.WriteLine("ERROR Invalid List.");
                }
                else
                {
                    bool bCanProcess = true;
                    bool ProcessWebParts = false;
                    // Takes the shared-scope web part manager of the form page; the finally block
                    // disposes it together with its Web.
                    mgr = SrcFormFile.GetLimitedWebPartManager(PersonalizationScope.Shared);

                    if (mgr.WebParts.Count == 0)
                    {
                        ProcessWebParts = true;
                    }
                    else
                    {
                        // Deletes from the last part to the first, so the indexes of the parts
                        // still to be visited stay valid as the collection shrinks.
                        for (int n = mgr.WebParts.Count - 1; n > -1; n--)
                        {
                            using (Microsoft.SharePoint.WebPartPages.WebPart webpart = (Microsoft.SharePoint.WebPartPages.WebPart)mgr.WebParts[n])
                            {
                                try
                                {
                                    mgr.DeleteWebPart(webpart);
                                }
                                catch
                                {
                                    // When the manager cannot delete a part, its row is deleted
                                    // straight from the content database, matched by the part's
                                    // StorageKey and the site ID.
                                    string cmd = "delete from WebParts WHERE tp_ID = @WebPartId and tp_SiteId = @SiteId";

                                    SqlHelper.ExecuteNonQuery(_connection, CommandType.Text, cmd,
                                        new SqlParameter("@WebPartId", webpart.StorageKey),
                                        new SqlParameter("@SiteId", SrcList.ParentWeb.Site.ID));
                                }
                            }
                        }
                        // Set on both paths, so once the page is empty a new list form part is
                        // always added.
                        ProcessWebParts = true;
                    }

                    if (ProcessWebParts)
                    {
                        Microsoft.SharePoint.WebPartPages.ListFormWebPart defaultForm = new Microsoft.SharePoint.WebPartPages.ListFormWebPart();
                        // Binds the part to the list by its ID in braces format, uppercased.
                        defaultForm.ListName = SrcList.ID.ToString("B").ToUpper();
                        defaultForm.ControlMode = ControlMode;

                        defaultForm.Title = "";
                        defaultForm.ListTitle = "";
                        defaultForm.TemplateName = "ListForm";

                        switch (ControlMode)
                        {
                            case SPControlMode.Display:
                                defaultForm.FormType = (int)PAGETYPE.PAGE_DISPLAYFORM;
                                break;
                            case SPControlMode.Edit:
                                defaultForm.FormType = (int)PAGETYPE.PAGE_EDITFORM;
                                break;
                            case SPControlMode.New:
                                defaultForm.FormType = (int)PAGETYPE.PAGE_NEWFORM;

                                break;
                            default:
                                // Any mode other than display, edit or new leaves the page without
                                // a form part and only prints a message.
                                bCanProcess = false;
                                break;
                        }
                        if (bCanProcess)
                        {
                            defaultForm.AllowClose = false;
                            defaultForm.AllowConnect = false;
                            defaultForm.AllowZoneChange = false;
                            defaultForm.ViewFlag = "1048576"; //Web Part Context
                            // Adds the part to zone "Main" at index 1. Its StorageKey, assigned by
                            // this call, identifies the row patched below.
                            mgr.AddWebPart(defaultForm, "Main", 1);
                            try
                            {
                                // Writes the list ID, the form type and the same flag value as
                                // ViewFlag into the new part's row, and clears both property
                                // blobs.
                                string cmd = "UPDATE [WebParts] SET [tp_ListId] = @ListId" +
                                ",[tp_Type] = @FormType,[tp_Flags] = 1048576 " +
                                ",[tp_AllUsersProperties] = NULL " +
                                ",[tp_PerUserProperties] = NULL " +
                                "WHERE tp_ID = @WebPartId and tp_SiteId = @SiteId";

                                SqlHelper.ExecuteNonQuery(_connection, CommandType.Text, cmd,
                                    new SqlParameter("@ListId", SrcList.ID),
                                    new SqlParameter("@FormType", defaultForm.FormType),
                                    new SqlParameter("@WebPartId", defaultForm.StorageKey),
                                    new SqlParameter("@SiteId", SrcList.ParentWeb.Site.ID));
                            }
                            catch (Exception ex)
                            {
                                // A failed update is only logged, and the part added above stays
                                // on the page.
                                System.Console.WriteLine("ERROR Updating Web Part Properties. ERROR:" + ex.Message);
                            }
                        }
                        else
                        {
                            System.Console.WriteLine(Environment.NewLine + "Unable to locate Form Type: " + ControlMode.ToString());
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (mgr != null)
                {
                    if (mgr.Web != null)
                    {
                        mgr.Web.Dispose();
                    }
                    mgr.Dispose();
                }

            }
        }
        /// <summary>
        /// Returns an unopened connection built from the current server and database; the caller
        /// owns it.
        /// </summary>
        internal SqlConnection getNewConnection()
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = ConnectionString;
            return conn;
        }
        internal string ConnectionString
        {
            get
            {
                // Rebuilt on every read from the current fields, so it reflects the server and
                // database last set by fixLists.
                return generateConnectionString(this._dbName);
            }
        }
        internal string generateConnectionString(string DatabaseName)
        {
            // Example with defaults, server "SQL1" and database "DB": "data source=SQL1;Connect
            // Timeout=120;initial catalog=DB;integrated security=SSPI". Pooling=false is appended
            // only when pooling is turned off.
            string tempConnectionString = "data source=" + _SQLserverName + ";Connect Timeout=120;initial catalog=" + DatabaseName;
            if (_useWindowsAuthentication == false)
            {
                tempConnectionString += ";User ID=" + _userName;
                tempConnectionString += ";Password=" + _password;
            }
            else
            {
                tempConnectionString += ";integrated security=SSPI";
            }
            if (_connectionPooling == false)
            {
                tempConnectionString += ";Pooling=false";
            }
            return tempConnectionString;
        }

    }
}
