/*
 * Records which web, list and view an aggregated calendar points at, and re-targets those
 * references when the settings move to another web. Process reads the WebUrl, ListId, ListFormUrl
 * and ViewId attributes of a settings element. It then opens that web and resolves the list and
 * view by GUID to capture their titles and URLs. Update uses the captured URL entity, list title
 * and view URL to find the matching list and view under the destination Web, then writes their IDs
 * and URLs back into the same element. SaveToXML and LoadXML carry the captured values between the
 * two steps, so Process or LoadXML has to run before Update.
 */
namespace Lorvevex.Replicator.SharePointEntities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using Microsoft.SharePoint;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Brabefen.EntityOperations.SOM;
    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.SharePointEvents;
    using Lorvevex.Replicator.Utilities;

    [Serializable()]
    class ppAggregationCalendarSettings : EntityBase
    {
        /// <summary>
        /// Default element name for SaveToXML, used whenever the caller passes a null or empty
        /// ElementName.
        /// </summary>
        const string PP_AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME = "AggregationCalendarSettings";
        /// <summary>
        /// Name of the child element that holds the serialized URL entity; LoadXML looks for the
        /// same name.
        /// </summary>
        const string PP_URL_WEB_URL_ELEMENT_NAME = "ppUrlWebUrl";

        /// <summary>
        /// These attribute names are shared by the calendar settings element that Process reads and
        /// Update rewrites, and by this entity's own XML form.
        /// </summary>
        const string WEB_URL_ATTRIBUTE_NAME = "WebUrl";
        const string LIST_ID_ATTRIBUTE_NAME = "ListId";
        const string LIST_TITLE_ATTRIBUTE_NAME = "ListTitle";
        const string LIST_FORM_URL_ATTRIBUTE_NAME = "ListFormUrl";
        const string VIEW_ID_ATTRIBUTE_NAME = "ViewId";
        const string VIEW_TITLE_ATTRIBUTE_NAME = "ViewTitle";
        const string VIEW_URL_ATTRIBUTE_NAME = "ViewUrl";
        const string SERVICE_URL_ATTRIBUTE_NAME = "ServiceUrl";

        private string _WebUrl = string.Empty;

        
        /// <summary>
        /// Null until Process runs or LoadXML finds the child element; Update dereferences it, so
        /// one of those must come first.
        /// </summary>
        private SPUrlEntity _ppUrlWebUrl;


        private string _ListId = string.Empty;

        private string _ListTitle = string.Empty;
        
        private string _ListFormUrl = string.Empty;

        private string _ViewId = string.Empty;

        private string _ViewTitle = string.Empty;

        private string _ViewUrl = string.Empty;

        private string _ServiceUrl = string.Empty;
        
        public ppAggregationCalendarSettings()
        {
        }
        
        
        public string WebUrl
        {
            get { return _WebUrl; }
        }

        
        public SPUrlEntity ppUrlWebUrl
        {
            get { return _ppUrlWebUrl; }
        }

        
        public string ListId
        {
            get { return _ListId; }
        }


        public string ListTitle
        {
            get { return _ListTitle; }
        }


        public string ListFormUrl
        {
            get { return _ListFormUrl; }
        }


        public string ViewId
        {
            get { return _ViewId; }
        }


        public string ViewTitle
        {
            get { return _ViewTitle; }
        }


        public string ViewUrl
        {
            get { return _ViewUrl; }
        }


        public string ServiceUrl
        {
            get { return _ServiceUrl; }
        }
        

        public void Process(Web Web, bool isSharePoint, XmlElement settingsElement)
        {
            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Process", "Start");
            }

            
            // When either condition fails, nothing is read and every field keeps its current
            // value, which is an empty string for a new instance.
            if (isSharePoint && settingsElement != null)
            {
                // Each attribute read here must exist: the attribute indexer returns null for a
                // missing name, and reading Value then throws.
                _WebUrl = settingsElement.Attributes[WEB_URL_ATTRIBUTE_NAME].Value.ToString();

                // The SPSite is opened from the full web URL, and OpenWeb() without arguments
                // returns the web that URL addresses; both are disposed when the using blocks end,
                // so only strings and the URL entity remain afterwards.
                using (SPSite site = new SPSite(_WebUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        _ppUrlWebUrl = new SPUrlEntity();
                        // Binds the URL entity to the replication Web context and to the opened
                        // web's URL; Update later re-bases it with SetContext(Web) to reach the
                        // destination.
                        _ppUrlWebUrl.SetContext(Web, web.Url);

                        string listId = settingsElement.Attributes[LIST_ID_ATTRIBUTE_NAME].Value.ToString();
                        // The Guid constructor accepts the braced "B" form that Update writes back
                        // into this attribute; malformed text throws FormatException.
                        SPList list = web.Lists[new Guid(listId)];
                        // The title is kept because Update looks the list up by title on the
                        // destination web and then writes that list's own ID back.
                        _ListTitle = list.Title;
                        _ListFormUrl = settingsElement.Attributes[LIST_FORM_URL_ATTRIBUTE_NAME].Value.ToString();

                        if (GeneralSettings.TraceVerbose)
                        {
                            GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Process", "List Details",
                                String.Format("{0},{1}", _ListTitle, _ListFormUrl));
                        }

                        string viewId = settingsElement.Attributes[VIEW_ID_ATTRIBUTE_NAME].Value.ToString();
                        // The view is resolved within the list found above, so the view GUID must
                        // belong to that list.
                        SPView view = list.Views[new Guid(viewId)];
                        _ViewTitle = view.Title;
                        // The view URL is what Update passes to FindExistingView to locate the
                        // matching view on the destination list.
                        _ViewUrl = view.Url;

                        if (GeneralSettings.TraceVerbose)
                        {
                            GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Process", "View Details",
                                String.Format("{0},{1}", _ViewTitle, _ViewUrl));
                        }
                    }
                }

            }

            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Process", "End");
            }
        }

        /// <summary>
        /// Used for update only
        /// If we change URLs between 2007 and 2010 we will need to update list, view  guid and URL
        /// and web URL here.
        /// </summary>
        /// <param name="Web"></param>
        /// <param name="isSharePoint"></param>
        /// <param name="settingsElement"></param>
        public void Update(Web Web, bool isSharePoint, XmlElement settingsElement)
        {
            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "Start");
            }

            
            // Same guard as Process; when it fails, the settings element is left unchanged.
            if (isSharePoint && settingsElement != null)
            {
                if (GeneralSettings.TraceVerbose)
                {
                    GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "URLs", String.Format("{0},{1},{2},{3}", Web.Url, _ppUrlWebUrl.AbsoluteUrl, _ppUrlWebUrl.RelativeUrl, _WebUrl));
                }

                //Update URLs based upon destination Web context - to manage URLs under MLNG sites
                _ppUrlWebUrl.SetContext(Web);
                // _WebUrl now holds the re-based URL, so the SPSite below opens the destination
                // site collection rather than the source.
                _WebUrl = _ppUrlWebUrl.Url;
                                
                if (GeneralSettings.TraceVerbose)
                {
                    GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "Updated URLs", String.Format("{0},{1},{2},{3}", Web.Url, _ppUrlWebUrl.AbsoluteUrl, _ppUrlWebUrl.RelativeUrl, _WebUrl));
                }

                // Remove the site url starting characters till the managed path.
                // to be able to process sites that are within manage paths.
                using (SPSite site = new SPSite(_WebUrl))
                {
                    // Turns the full web URL into a path relative to the site collection. Example:
                    // with site.Url "…/sites/hr" and _WebUrl "…/sites/hr/team/cal", Replace gives
                    // "/team/cal", and dropping the leading slash gives "team/cal", which OpenWeb
                    // resolves under that collection.
                    string siteRelativeWebSite = _WebUrl;
                    siteRelativeWebSite = siteRelativeWebSite.Replace(site.Url, "");
                    if (siteRelativeWebSite.StartsWith("/"))
                    {
                        // Drops only the first character; a path without a leading slash is used
                        // as it is.
                        siteRelativeWebSite = siteRelativeWebSite.Substring(1, siteRelativeWebSite.Length - 1);
                    }
                    if (GeneralSettings.TraceVerbose)
                    {
                        GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "SC Relative Url", siteRelativeWebSite);
                    }

                    using (SPWeb web = site.OpenWeb(siteRelativeWebSite))
                    {
                        if (GeneralSettings.TraceVerbose)
                        {
                            GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "Web Exists", web.Exists);
                            GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "Web Url", web.Url);
                            GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "List Title", _ListTitle);
                        }
                        // This value for WebUrl is replaced by the later SetAttribute call for the
                        // same name, which writes the full URL of the list's parent web.
                        settingsElement.SetAttribute(WEB_URL_ATTRIBUTE_NAME, web.Url);

                        // The list must exist on the destination web under the title captured by
                        // Process or LoadXML.
                        SPList list = web.Lists[_ListTitle];
                        ReplicatorListEntity listEntity = new ReplicatorListEntity();
                        // Wraps the list with the replication Web context so that its view search
                        // can be used.
                        listEntity.SetSPList(Web, list);

                        // Matches the destination view against the view URL captured from the
                        // source.
                        SPView view = listEntity.FindExistingView(_ViewUrl);

                        if (GeneralSettings.TraceVerbose)
                        {
                            GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "View Url", view.Url);                            
                        }
                        // MakeFullUrl turns the parent web's server-relative URL into a full URL
                        // on the same site collection.
                        settingsElement.SetAttribute(WEB_URL_ATTRIBUTE_NAME, list.ParentWeb.Site.MakeFullUrl(list.ParentWebUrl));
                        // The "B" format writes the GUID in braces with hyphens, the form that
                        // Process parses back with new Guid.
                        settingsElement.SetAttribute(LIST_ID_ATTRIBUTE_NAME, list.ID.ToString("B", System.Globalization.CultureInfo.InvariantCulture));
                        settingsElement.SetAttribute(VIEW_ID_ATTRIBUTE_NAME, view.ID.ToString("B", System.Globalization.CultureInfo.InvariantCulture));
                        // Stores the server-relative URL of the list's display form, which a later
                        // Process call copies into ListFormUrl.
                        settingsElement.SetAttribute(LIST_FORM_URL_ATTRIBUTE_NAME, list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl);
                    }
                }
            }
            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ppAggregationCalendarSettings::Update", "End");
            }
        }

        public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string localElementName = PP_AGGREGATION_CALENDAR_SETTINGS_ELEMENT_NAME;
            // A caller-supplied name wins: ElementName "Settings" gives a Settings element, while
            // null or "" gives AggregationCalendarSettings.
            if (!string.IsNullOrEmpty(ElementName)) localElementName = ElementName;
            // The base builds the element; this method only adds attributes and the child element
            // when SaveContents is true.
            System.Xml.XmlElement result = base.SaveToXML(XmlDoc, XmlNamespace, localElementName, SchemaVersion, SaveContents);
            if (SaveContents)
            {
                // An attribute is written for every field, so empty values appear as empty
                // attributes rather than being left out.
                result.Attributes.Append(XmlDoc.CreateAttribute(WEB_URL_ATTRIBUTE_NAME)).Value = WebUrl;
                // The child is written only when a URL entity exists, which matches LoadXML
                // reading it only when it is present.
                if (ppUrlWebUrl != null)
                {
                    var element = ppUrlWebUrl.SaveToXML(XmlDoc, XmlNamespace, PP_URL_WEB_URL_ELEMENT_NAME, SchemaVersion, SaveContents);
                    result.AppendChild(element);
                }
                result.Attributes.Append(XmlDoc.CreateAttribute(LIST_ID_ATTRIBUTE_NAME)).Value = ListId;
                result.Attributes.Append(XmlDoc.CreateAttribute(LIST_TITLE_ATTRIBUTE_NAME)).Value = ListTitle;
                result.Attributes.Append(XmlDoc.CreateAttribute(LIST_FORM_URL_ATTRIBUTE_NAME)).Value = ListFormUrl;
                result.Attributes.Append(XmlDoc.CreateAttribute(VIEW_ID_ATTRIBUTE_NAME)).Value = ViewId;
                result.Attributes.Append(XmlDoc.CreateAttribute(VIEW_TITLE_ATTRIBUTE_NAME)).Value = ViewTitle;
                result.Attributes.Append(XmlDoc.CreateAttribute(VIEW_URL_ATTRIBUTE_NAME)).Value = ViewUrl;
                result.Attributes.Append(XmlDoc.CreateAttribute(SERVICE_URL_ATTRIBUTE_NAME)).Value = ServiceUrl;
            }
            return result;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (LoadContents)
            {
                // Each attribute is optional here: a missing one leaves the field at its current
                // value, so a fresh instance keeps empty strings.
                if (Element.Attributes[WEB_URL_ATTRIBUTE_NAME] != null) _WebUrl = Element.Attributes[WEB_URL_ATTRIBUTE_NAME].Value;
                if (Element[PP_URL_WEB_URL_ELEMENT_NAME] != null)
                {
                    // An existing URL entity is reused and reloaded; a new one is created only
                    // when none exists yet.
                    if (ppUrlWebUrl == null) _ppUrlWebUrl = new SPUrlEntity();
                    ppUrlWebUrl.LoadXML(Element[PP_URL_WEB_URL_ELEMENT_NAME], LoadContents, EntityFactory);
                }

                if (Element.Attributes[LIST_ID_ATTRIBUTE_NAME] != null) _ListId = Element.Attributes[LIST_ID_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[LIST_TITLE_ATTRIBUTE_NAME] != null) _ListTitle = Element.Attributes[LIST_TITLE_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[LIST_FORM_URL_ATTRIBUTE_NAME] != null) _ListFormUrl = Element.Attributes[LIST_FORM_URL_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[VIEW_ID_ATTRIBUTE_NAME] != null) _ViewId = Element.Attributes[VIEW_ID_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[VIEW_TITLE_ATTRIBUTE_NAME] != null) _ViewTitle = Element.Attributes[VIEW_TITLE_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[VIEW_URL_ATTRIBUTE_NAME] != null) _ViewUrl = Element.Attributes[VIEW_URL_ATTRIBUTE_NAME].Value;

                if (Element.Attributes[SERVICE_URL_ATTRIBUTE_NAME] != null) _ServiceUrl = Element.Attributes[SERVICE_URL_ATTRIBUTE_NAME].Value;
                
            }
        }
    }
}
