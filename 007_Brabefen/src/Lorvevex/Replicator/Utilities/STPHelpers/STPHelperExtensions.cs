/*
 * Works out which custom site template a source web was built from and resolves that name to an
 * SPWebTemplate. FindCustomTemplate first takes a name from the description of a mapping list on
 * the web, then tries gallery items whose hint lines all hold for the web, then gallery items
 * whose packaged manifest describes the same lists as the web. Among matching items the lowest
 * preference wins and a preference of zero excludes an item. GetCustomWebTemplate then looks the
 * name up among custom templates, trying several language codes in turn through
 * FindWebTemplateByLCID. Errors are swallowed throughout, so a failed lookup yields an empty name
 * or null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;


using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Utilities.InfoPath;

namespace Lorvevex.Replicator.Utilities.STPHelpers
    {
    public partial class STPHelper
        {
        private double getTemplatePriorityValue(SPListItem ListItem)
            {

            double preference = 1;
            if (ListItem.ParentList.Fields.ContainsField(REP_MAP_PREFERENCE))
                {
                string us = "";

                // A null value leaves the string empty, which makes the conversion below throw and
                // fall back to 1.
                if (ListItem[REP_MAP_PREFERENCE] != null)
                    us = ListItem[REP_MAP_PREFERENCE].ToString();

                try
                    {
                    preference = System.Convert.ToDouble(us);
                    }
                catch
                    {
                    preference = 1;
                    }
                }

            return preference;
            }

        /// <summary>
        /// Returns the hint field split into lines, or null when the list lacks the field, the
        /// value is null or reading it fails.
        /// </summary>
        private string[] getTemplateHints(SPListItem ListItem)
            {
            string[] reps = null;

            try
                {
                if (ListItem.ParentList.Fields.ContainsField(REP_MAP_HINT))
                    {
                    string rep = "";

                    if (ListItem[REP_MAP_HINT] != null)
                        {
                        rep = ListItem[REP_MAP_HINT].ToString();
                        // Turning CRLF into LF first keeps a stray carriage return off each hint
                        // when splitting on LF alone; "a\r\nb" becomes the two hints "a" and "b".
                        // An empty value still yields one empty hint, which processHint rejects.
                        rep = rep.Replace("\r\n", "\n");

                        reps = rep.Split('\n');
                        }
                    }
                }
            catch
                {
                }

            return reps;
            }

        /// <summary>
        /// Returns the name of the gallery item, among those with the web's language, configuration
        /// and template id, whose packaged manifest describes the same lists as the web and whose
        /// preference is lowest and nonzero; empty if none qualifies.
        /// </summary>
        private string processCustomTemplateStructure(ReplicatorWebEntity WebSource, SPList ListTemplateGallery)
            {
            // Starting at int.MaxValue lets the first matching item with any smaller preference be
            // taken; ties keep the earlier item because the comparison below is strict.
            double preference = int.MaxValue;
            string matchingtemplate = string.Empty;

            try
                {
                int Configuration = WebSource.GetSPWeb().Configuration;
                int WebTemplateId = WebSource.GetSPWeb().WebTemplateId;
                uint Language = WebSource.GetSPWeb().Language;

                // The CAML query combines three equality tests on the gallery's language,
                // configuration and template id columns, using the source web's values.
                SPQuery q = new SPQuery();
                q.Query = "<Where><And><And><Eq><FieldRef Name='LanguageDisplay' /><Value Type='Computed'>" +
                          Language.ToString() + "</Value></Eq>" +
                          "<Eq><FieldRef Name='Configuration' /><Value Type='Integer'>" + Configuration.ToString() + "</Value></Eq>" +
                          "</And>" +
                          "<Eq><FieldRef Name='TemplateId' /><Value Type='Integer'>" + WebTemplateId.ToString() + "</Value></Eq>" +
                          "</And>" +
                          "</Where>";



                SPListItemCollection Items = ListTemplateGallery.GetItems(q);
                // This tests the gallery's total item count; an empty query result simply leaves
                // the loop with nothing to do.
                if (ListTemplateGallery.ItemCount > 0)
                    {
                    foreach (SPListItem ListItem in Items)
                        {

                        double ncurrentpreference = 1;
                        ncurrentpreference = this.getTemplatePriorityValue(ListItem);

                        #region If is not excluded evaluate
                        if (ncurrentpreference != 0)
                            {
                            SPFile file = ListItem.File;
                            List<Lorvevex.Utils.STP.STPListDetails> lsts = null;

                            #region Extract Manifest from Source STP file
                            if (file != null)
                                {
                                try
                                    {
                                    // The template file is unpacked as a cabinet into a directory
                                    // whose manifest is read; a failed manifest read leaves lsts
                                    // null but still reaches the directory cleanup.
                                    string path = CABHelper.Unpack(file.OpenBinary());
                                    string manigestfile = Path.Combine(path, MANIFEST_FILE_NAME);
                                    try
                                        {
                                        lsts = Lorvevex.Utils.STP.ManifestLib.GetLists(manigestfile , WebSource.GetSPWeb().IsRootWeb);
                                        }
                                    catch { }
                                    CABHelper.TryDeleteDirectory(path);
                                    }
                                catch (Exception)
                                    { }

                                }
                            #endregion

                            // The manifest must list exactly as many lists as the web holds before
                            // each one is compared by title.
                            if (lsts != null && lsts.Count == WebSource.GetSPWeb().Lists.Count)
                                {
                                // With an empty manifest this passes the count check only when the
                                // web has no lists, and match then stays false, so such an item
                                // never wins.
                                bool match = false;
                                foreach (Lorvevex.Utils.STP.STPListDetails l in lsts)
                                    {
                                    try
                                        {
                                        // The title indexer throws when no list has that title,
                                        // and the catch below treats that as a mismatch.
                                        SPList Lst = WebSource.GetSPWeb().Lists[l.ListTitle];
                                        if (Lst != null)
                                            {
                                            // Description, base type and server template must all
                                            // agree; the first mismatch clears match and stops, so
                                            // one differing list rejects the whole template.
                                            if (Lst.Description == l.ListDescription && (int)(Lst.BaseType) == l.BaseType && (int)(Lst.BaseTemplate) == l.ServerTemplate)
                                                match = true;
                                            else
                                                {
                                                match = false;
                                                break;
                                                }
                                            }
                                        else
                                            {
                                            match = false;
                                            break;
                                            }
                                        }
                                    catch
                                        {
                                        match = false;
                                        break;
                                        }
                                    }

                                if (match && (preference > ncurrentpreference))
                                    {
                                    preference = ncurrentpreference;
                                    matchingtemplate = ListItem.Name;
                                    }
                                }
                            }

                        }
                        #endregion

                    }

                }
            catch { }
            return matchingtemplate;
            }

        /// <summary>
        /// Tests one hint line of the form Type=Condition against the web; only the LISTTITLE type
        /// is recognised, case-insensitively, and it holds when the web has a list with that title.
        /// </summary>
        private bool processHint(ReplicatorWebEntity SourceWeb , string RepHint)
            {
            bool retValue = false;

            // Only the first two parts are used and only the condition is trimmed: "ListTitle=
            // Tasks " tests the title "Tasks", "ListTitle=A=B" tests "A", and "ListTitle =Tasks"
            // matches no case because the type keeps its space.
            string[] eles = RepHint.Split('=');
            string Type = eles[0];
            string Condition = eles.Length > 1 ? eles[1] : string.Empty;

            Condition = Condition.TrimEnd();
            Condition = Condition.TrimStart();

            // An empty condition, an unknown type or a line with no '=' all give false.
            if (!string.IsNullOrEmpty(Condition))
                {
                string uType = Type.ToUpper();
                switch (uType)
                    {
                    case "LISTTITLE":
                        {
                        try
                            {
                            // A missing title makes the indexer throw, which the catch turns into
                            // false.
                            if (SourceWeb.GetSPWeb().Lists[Condition] != null)
                                retValue = true;
                            }
                        catch
                            {
                            retValue = false;
                            }
                        }
                        break;
                    }
                }

            return retValue;
            }

        /// <summary>
        /// Returns the name of the gallery item with the lowest nonzero preference whose hint lines
        /// all hold for the web, or empty; items with no hint value or a zero preference never
        /// match.
        /// </summary>
        private string processCustomTemplateHint(ReplicatorWebEntity SourceWeb, SPList TemplateGallery)
            {
            string matchingtemplate = string.Empty;
            double preference = int.MaxValue;
            try
                {
                if (TemplateGallery != null)
                    {
                    foreach (SPListItem ListItem in TemplateGallery.Items)
                        {
                        bool Template_Matched = false;

                        double ncurrentpreference = 1;

                        ncurrentpreference = this.getTemplatePriorityValue(ListItem);


                        if (ncurrentpreference != 0)
                            {

                            string[] Rep_Map_Hint = null;

                            Rep_Map_Hint = this.getTemplateHints(ListItem);

                            if (Rep_Map_Hint != null && Rep_Map_Hint.Length > 0)
                                {
                                // One failing line clears the flag and stops, so every line must
                                // pass; hints "ListTitle=Tasks" and "ListTitle=Docs" match only
                                // when the web has both lists.
                                foreach (string s in Rep_Map_Hint)
                                    {
                                    if (this.processHint(SourceWeb, s))
                                        {
                                        Template_Matched = true;
                                        }
                                    else
                                        {
                                        Template_Matched = false;
                                        break;
                                        }
                                    }
                                }
                            }


                        // The strict comparison keeps the earlier item on equal preferences, and a
                        // negative preference beats any positive one.
                        if (Template_Matched && preference > ncurrentpreference)
                            {
                            preference = ncurrentpreference;
                            matchingtemplate = ListItem.Name;
                            }

                        }

                    }
                }
            catch { }

            return matchingtemplate;
            }


        /// <summary>
        /// Returns the custom template name for the web, or empty when the site template matching
        /// setting is off or no step finds a name.
        /// </summary>
        public virtual string FindCustomTemplate(IEntityOperationHost OperationHost, ReplicatorWebEntity Web, ref uint LCD)
            {
            string CustomTemplateName = string.Empty;

            if (OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.SiteTemplateMatching"))
                {
                SPList ListSource = null;

                // [1]
                try
                    {
                    // Step one: a list with the mapping name on the web overrides all matching and
                    // its description is the template name; a missing list or empty description
                    // falls through to the gallery.
                    ListSource = Web.GetSPWeb().Lists[STPHelper.LORVEVEX_SITE_TEMPLATE_MAPPING];
                    }
                catch
                    {
                    ListSource = null;
                    }
                if (ListSource != null)
                    {
                    CustomTemplateName = ListSource.Description;
                    }

                //[2]
                if (string.IsNullOrEmpty(CustomTemplateName))
                    {
                    SPList Gallery = null;
                    try
                        {
                        // Step two searches the site collection's web template gallery, trying
                        // hints before the structural comparison, which unpacks each candidate's
                        // file.
                        Gallery = Web.GetSPWeb().Site.GetCatalog(SPListTemplateType.WebTemplateCatalog);
                        if (Gallery != null)
                            {
                            CustomTemplateName = processCustomTemplateHint(Web, Gallery);

                            if (string.IsNullOrEmpty(CustomTemplateName))
                                {
                                CustomTemplateName = processCustomTemplateStructure(Web, Gallery);
                                }
                            }
                        }
                    catch { }
                    }
                }

            return CustomTemplateName;
            }

        /// <summary>
        /// Looks up the named custom template under a sequence of language codes and returns the
        /// first hit: the given LCID, then the web's language, then the root web's language, then
        /// each installed language in turn; null if the web is missing or nothing matches.
        /// </summary>
        private Microsoft.SharePoint.SPWebTemplate getWebTemplateSTP(ReplicatorWebEntity SrcWeb, uint LCID, string TemplateName)
            {
            Microsoft.SharePoint.SPWebTemplate webTemplate = null;
            if (SrcWeb != null && SrcWeb.GetSPWeb() != null)
                {
                STPHelper helper = new STPHelper();

                webTemplate = helper.FindWebTemplateByLCID(SrcWeb, TemplateName, LCID, true);

                if (webTemplate == null)
                    webTemplate = helper.FindWebTemplateByLCID(SrcWeb, TemplateName, SrcWeb.GetSPWeb().Language, true);

                if (webTemplate == null)
                    webTemplate = helper.FindWebTemplateByLCID(SrcWeb, TemplateName, SrcWeb.GetSPWeb().Site.RootWeb.Language, true);

                if (webTemplate == null)
                    {
                    //If webTemplate is still null after attempting to replicate it by finding the most similar (by LCID), then just iterate over the complete list of installed languages, 
                    //one by one, until a hit is found.
                    foreach (SPLanguage lang in SrcWeb.GetSPWeb().RegionalSettings.InstalledLanguages)
                        {
                        webTemplate = helper.FindWebTemplateByLCID(SrcWeb, TemplateName, ((uint)lang.LCID), true);
                        if (webTemplate != null)
                            break;
                        }
                    }
                }
            return webTemplate;
            }
        /// <summary>
        /// Find the WebTemplate object that represents a custom template from the gallery.
        /// </summary>
        /// <param name="SrcWeb">The source web</param>
        /// <param name="LCID">The LCID of the source Web.</param>
        /// <param name="TemplateName">The Template in which to search for.</param>
        /// <returns></returns>
        public virtual Microsoft.SharePoint.SPWebTemplate GetCustomWebTemplate(ReplicatorWebEntity SrcWeb, uint LCID, string TemplateName)
            {
            Microsoft.SharePoint.SPWebTemplate webTemplate = null;

            #region  Alternative method : Manually locate the template name searching the templates for a match (including in the case no match).
            
            try
                {
                if (!String.IsNullOrEmpty(TemplateName))
                    {                    
                    // A name already containing ".STP" in any case is tried as given; when that
                    // fails, or the name lacks it, ".stp" is appended and the lookup repeated, so
                    // "Team" is tried as "Team.stp" and a failing "Team.stp" is tried again as
                    // "Team.stp.stp".
                    if (TemplateName.ToUpper().Contains(".STP"))
                        {
                        webTemplate = getWebTemplateSTP(SrcWeb, LCID, TemplateName);
                        }

                    if(webTemplate == null)
                        {
                        TemplateName = TemplateName + ".stp";
                        webTemplate = getWebTemplateSTP(SrcWeb, LCID, TemplateName);
                        }
                    }
                }
            catch { }

            #endregion

        return webTemplate;
        }
        /// <summary>
        /// Finds the WebTemplate within the Site Templates Gallery, search by Title and Lcid.
        /// </summary>
        /// <param name="Web">The web in which to Get the Site</param>
        /// <param name="Title">The Title of the Template in which to search for.</param>
        /// <param name="Lcid">The LCID of the web in which to search for (also, for more broad matches)</param>
        /// <param name="SearchCustomTemplates">Whether or not to search custom / remote templates for this match.</param>
        /// <returns></returns>
        public SPWebTemplate FindWebTemplateByLCID(ReplicatorWebEntity Web, string Title, uint Lcid, bool SearchCustomTemplates)
            { 
            // The trace lines run only when TraceInfo is on and record the inputs and, at the end,
            // the template found.
            if (GeneralSettings.TraceInfo)
                {            
                GeneralSettings.TraceExecution("Apply Event", "Start - STPHelper::FindWebTemplateByLCID");
                GeneralSettings.TraceExecution("Apply Event", "STPHelper::FindWebTemplateByLCID", "Lcid=" + Lcid.ToString());
                GeneralSettings.TraceExecution("Apply Event", "STPHelper::FindWebTemplateByLCID", "Title=" + Title);
                }

            SPWebTemplate webTemplateFound = null;

            try
                {

                SPWebTemplateCollection webTemplateCollection = null;

                // With SearchCustomTemplates the site's custom templates for this language are
                // searched, otherwise its web templates for that language.
                if (SearchCustomTemplates)
                    webTemplateCollection = Web.GetSPWeb().Site.GetCustomWebTemplates(Lcid);
                else
                    webTemplateCollection = Web.GetSPWeb().Site.GetWebTemplates(Lcid);

                foreach (SPWebTemplate webTemplate in webTemplateCollection)
                    {
                    // A template matches when the given text equals its title or its name,
                    // compared after ToUpper; the first match in collection order wins.
                    if (webTemplate.Title.ToUpper() == Title.ToUpper() || webTemplate.Name.ToUpper() == Title.ToUpper())
                        {
                        webTemplateFound = webTemplate;
                        break;
                        }                  
                    }
                }
            catch (Exception e)
                {
                // Any exception, including one from a null title, is traced only when tracing is
                // on and leaves the result null.
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Apply Event", "STPHelper::FindWebTemplateByLCID", "ERROR=" + e.Message.ToString());
                }


            if (GeneralSettings.TraceInfo)
                {
                if (webTemplateFound != null)
                    {
                    GeneralSettings.TraceExecution("Apply Event", "STPHelper::FindWebTemplateByLCID", "webTemplateFound.Name=" + webTemplateFound.Name);
                    GeneralSettings.TraceExecution("Apply Event", "STPHelper::FindWebTemplateByLCID", "webTemplateFound.Lcid=" + webTemplateFound.Lcid.ToString());
                    GeneralSettings.TraceExecution("Apply Event", "STPHelper::FindWebTemplateByLCID", "webTemplateFound.Title=" + webTemplateFound.Title);
                    }

                GeneralSettings.TraceExecution("Apply Event", "End - STPHelper::FindWebTemplateByLCID");
                }

            return webTemplateFound;
            }

        }
    }
