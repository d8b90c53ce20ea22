/*
 * Carries the settings of a Project Portfolio Dashboard web part from one server to another
 * through the custom property bag. On the sending side, PersistPartProperties copies the web
 * part's nine configuration strings into the bag as they are, plus the list's title. For five of
 * those strings it also stores the URL of the list view each one refers to, found first by ID and
 * then by title. On the receiving side, ApplyWebPartProperties reads the same keys back and
 * re-points each of the five view IDs to the target view found by that URL. It then rewrites
 * column InternalName attributes to the target list's fields and assigns all nine strings to the
 * web part. The bag key names are the contract between the two methods, and every method that does
 * work swallows its exceptions, so a failure leaves values unchanged rather than stopping
 * replication.
 */
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    using System;
    using System.Collections;
    using System.Web.UI;
    using System.Xml;
    using System.Collections.Generic;
    using System.Text;

    using Lorvevex;
    using Lorvevex.Replicator;
    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.Utilities;
    using Lorvevex.Replicator.SharePointEntities;
    using Lorvevex.Replicator.SharePointEvents;

    using Brabefen.Replicator.Entities;
    using Brabefen.EntityOperations.SOM;
    using Brabefen.Connections;
    using Microsoft.SharePoint;

    using Bamboo.WebParts;
    using Bamboo.Serialize;

    /// <summary>
    /// Web Part handler for Bamboo Project Portfolio Dashboard.
    /// </summary>
    class BambooProjectPortfolioDashboardWebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Fallback list title, used on the persist side when the web part's ListName is empty and
        /// on the apply side when the bag's ListName is empty, so both sides fall back to the same
        /// list title.
        /// </summary>
        private const string LIST_NAME = "Portfolio DashBoard List";

        #region Private Methods

        //*******************************************************************
        /// <summary>
        /// This function will process the list views for inbound replication. 
        /// </summary>
        /// <param name="projectList">The corresponding list we should be looking at for this view</param>
        /// <param name="xml">The pointer to the xml that should be updated to the new ViewID</param>
        /// <param name="XPath">XPath to get to the specified settings</param>
        /// <param name="ViewURL">the view URL on opposite server</param>
        private void processViewsInbound(ReplicatorListEntity projectList, ref string xml, string XPath, 
                                         string ViewURL)
        {
            // Rewrites the ID attribute of the view node at XPath to the ID of the target list's
            // view found by ViewURL. Example: with XPath /SerializeBarChart/View and xml
            // <SerializeBarChart><View ID="{old}" Title="Budget"/></SerializeBarChart>, a view
            // found at ViewURL whose ID is {new} yields the same xml with ID="{new}". The xml
            // parameter is written only on that success path.
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                // LoadXml throws on malformed or empty text; the catch below then returns with xml
                // unchanged.
                xmlDoc.LoadXml(xml);

                string strViewID = string.Empty;
                string strViewTitle = string.Empty;

                // SelectSingleNode returns null when the path matches nothing, and the xml is then
                // left exactly as passed in, with no error.
                XmlNode viewSettings = xmlDoc.SelectSingleNode(XPath);

                if (viewSettings != null)
                {
                    // Both the ID and the Title attributes must exist; a missing one throws a
                    // NullReferenceException, which the outer catch turns into an unchanged xml.
                    strViewID = viewSettings.Attributes["ID"].InnerText;
                    strViewTitle = viewSettings.Attributes["Title"].InnerText;

                    //*******************************************************
                    // See if a view exists with the specified URL.
                    //*******************************************************

                    Microsoft.SharePoint.SPView newView = null;

                    // Any exception from the URL lookup is treated as "not found" and leaves
                    // newView null.
                    try
                    {
                        newView = projectList.FindExistingView(ViewURL);
                    }
                    catch
                    {
                        //view doesn't exist
                    }

                    if (newView != null)
                    {
                        //*******************************************************
                        // Reset the view ID to the newly loaded view
                        //*******************************************************
                        viewSettings.Attributes["ID"].InnerText = newView.ID.ToString();
                        // OuterXml re-serialises the whole document, so only this reassignment
                        // makes the new ID visible to the caller through the ref parameter.
                        xml = xmlDoc.OuterXml;
                    }                                       
                    else
                    {
                        // This exception is raised inside the method's own try, so the catch below
                        // absorbs it; the caller sees no exception, only an xml string that was
                        // not updated.
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", ViewURL));
                    }
                }
            }
            catch
            {
                // On any failure xml is not reassigned, and the caller keeps the original string.
                return;
            }
            finally
            {
                xmlDoc = null;
            }
        }

        //*******************************************************************
        /// <summary>
        /// This function will process the list views for outbound replication. 
        /// </summary>
        /// <param name="projectList"></param>
        /// <param name="xml"></param>
        /// <param name="XPath"></param>
        /// <returns>the url of the specified view</returns>
        private string processViewsOutbound(ReplicatorListEntity projectList, string xml, string XPath)
        {
            // Returns the URL of the list view named in the node at XPath, so the receiving side
            // can find the matching view. Example: for <View ID="{id}" Title="Budget"/>, the view
            // is looked up first by {id}; if that yields nothing, it is looked up by the title
            // "Budget", and the result is that view's Url.
            XmlDocument xmlDoc = new XmlDocument();
            // Stays empty when the XPath matches nothing or any step fails, so in those cases the
            // caller stores an empty URL.
            string strReturn = string.Empty;

            try
            {
                // Malformed configuration text throws here and ends in the outer catch, giving an
                // empty result.
                xmlDoc.LoadXml(xml);

                string strViewID = string.Empty;
                string strViewTitle = string.Empty;

                XmlNode viewSettings = xmlDoc.SelectSingleNode(XPath);

                if (viewSettings != null)
                {
                    strViewID = viewSettings.Attributes["ID"].InnerText;
                    strViewTitle = viewSettings.Attributes["Title"].InnerText;

                    //*******************************************************
                    // See if the view exists by ID
                    //*******************************************************

                    Microsoft.SharePoint.SPView newView = null;

                    try
                    {
                        // new Guid throws FormatException for text that is not a GUID; that, or a
                        // failed lookup, is caught here so the title lookup can still run.
                        newView = projectList.GetViews()[new Guid(strViewID)];
                    }
                    catch
                    {
                        //view doesn't exist
                    }

                    if (newView == null)
                    {

                        //*******************************************************
                        // See if the view exists by displayname.
                        //*******************************************************
                        newView = projectList.GetViews()[strViewTitle];
                    }

                    // get the URL
                    strReturn = newView.Url;
                }
            }
            catch
            {
            }
            finally
            {
                xmlDoc = null;
            }
            return strReturn;
        }

        //********************************************************************
        /// <summary>
        /// Update the XPath to match the screied values from the source
        /// </summary>
        /// <param name="fullXPath">location of columns</param>
        /// <param name="projectList">list containing the referenced columns</param>
        /// <param name="xml">xml containing the specified columns</param>
        private void processColumnsInbound(string fullXPath, ReplicatorListEntity projectList, ref string xml)
        {
            // Rewrites the InternalName attribute in every node matched by fullXPath to the
            // internal name of the matching field on the target list, leaving DisplayName as it
            // was. Example: a node <ViewColumn InternalName="Cost_A" DisplayName="Cost"/>, for
            // which FindField returns a field whose internal name is Cost_B, becomes <ViewColumn
            // InternalName="Cost_B" DisplayName="Cost"/>.
            XmlDocument xmlDoc = new XmlDocument();
            string strReturn = string.Empty;

            try
            {
                xmlDoc.LoadXml(xml);
                // When nothing matches, the loop does no work, yet xml is still replaced by a
                // re-serialised copy, which may differ from the input in insignificant whitespace.
                XmlNodeList cols = xmlDoc.SelectNodes(fullXPath);

                if (cols != null)
                {
                    foreach (XmlNode node in cols)
                    {
                        // get the old ids
                        string oldInternalName = node.Attributes["InternalName"].InnerText;
                        // Each matched node needs both InternalName and DisplayName; a node
                        // lacking either throws, and every edit made so far is discarded because
                        // xml is only reassigned after the loop.
                        string oldDisplayName = node.Attributes["DisplayName"].InnerText;

                        //*******************************************************
                        // See if the column is available at this site.
                        //*******************************************************
                        Microsoft.SharePoint.SPField newField = new Lorvevex.Replicator.SharePointEntities.ppField().FindField(projectList, 
                                                                                                          oldInternalName, 
                                                                                                          oldDisplayName);
                        // When no field is found, the node keeps the source internal name.
                        if (newField != null)
                        {
                            //*******************************************************
                            // Reset the field to the newly field
                            //*******************************************************
                            node.Attributes["InternalName"].InnerText = newField.InternalName;
                        }
                    }
                }

                // update xml
                xml = xmlDoc.OuterXml;
            }
            catch
            {
            }
            finally
            {
                xmlDoc = null;
            }
        }

        #endregion

        #region IWebPartHandler Members

        //********************************************************************
        /// <summary>
        /// PersistPartProperties
        /// </summary>
        /// <param name="SharePointEvent">Event generating this operation</param>
        /// <param name="Web">Web Web being replicated</param>
        /// <param name="OperationHost">Operation Host</param>
        /// <param name="spContainerFile">SPFile containing this webpart</param>
        /// <param name="WebPartPropertyBag">Hashtable</param>
        /// <param name="CustomWebPartPropertyBag">Hashtable</param>
        /// <param name="WebPart">WebPart</param>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web,
                                                                 IEntityOperationHost OperationHost,
                                                                 SPFile spContainerFile,
                                                                 Hashtable WebPartPropertyBag,
                                                                 ref Hashtable CustomWebPartPropertyBag,
                                                                 System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                // An InvalidCastException for any other web part type is caught below and leaves
                // the bag untouched.
                ProjectPortfolioDashboard webPart = (ProjectPortfolioDashboard)WebPart;
                {

                    string listname = webPart.ListName;
                    if (string.IsNullOrEmpty(listname))
                    {
                        listname = LIST_NAME;
                    }

                    ReplicatorListEntity local_List = new ReplicatorListEntity();
                    // The list is looked up by title in the source web; if this throws, the catch
                    // ends the method before anything is added to the bag.
                    local_List.SetSPList(Web, Web.GetSPWeb().Lists[listname]);

                    // The nine configuration strings are copied as they are; only five of them are
                    // also parsed to find the view they refer to.
                    string activeProjectBudget = webPart.ActiveProjectBudgetConfiguration;
                    string activeProjectHealthCalculated = webPart.ActiveProjectHealthCalculatedConfiguration;
                    string activeProjectHealth = webPart.ActiveProjectHealthConfiguration;
                    string ganttView = webPart.GanttViewConfiguration;
                    string typesOfActiveProjects = webPart.TypesOfActiveProjectsConfiguration;
                    string phasesOfActiveProjects = webPart.PhasesOfActiveProjectsConfiguration;
                    string overallHealthOfActiveProjects = webPart.OverallHealthOfActiveProjectsConfiguration;
                    string atRiskProjects = webPart.AtRiskProjectsConfiguration;
                    string plannedVsActualEffort = webPart.PlannedversusActualEffortConfiguration;

                    // Each call returns the view's Url, or an empty string; ApplyWebPartProperties
                    // locates the target view by this URL rather than by the source view ID.
                    string activeProjectBudgetViewUrl = processViewsOutbound(local_List, 
                                                                             activeProjectBudget, "/SerializeBarChart/View");
                    string typesOfActiveProjectsViewUrl = processViewsOutbound(local_List, 
                                                                               typesOfActiveProjects, "/ViewConfigurationTypesOfActiveProjects/View");
                    string phasesOfActiveProjectsViewUrl = processViewsOutbound(local_List, 
                                                                                phasesOfActiveProjects, "/ViewConfigurationPhasesOfActivePro/View");
                    string overallHealthOfActiveProjectsViewUrl = processViewsOutbound(local_List, 
                                                                                       overallHealthOfActiveProjects, "/ViewConfigurationOverallHealthOfActivePro/View");
                    string plannedVsActualEffortViewUrl = processViewsOutbound(local_List, 
                                                                               plannedVsActualEffort , "/PlannedversusActualEffortConfiguration/View");

                    /////////////////////////////////////////
                    //capture property bag

                    CustomWebPartPropertyBag.Add("ActiveProjectBudgetConfiguration", activeProjectBudget);
                    // Hashtable.Add throws if a key is already present, and the catch then stops
                    // the method so later keys are never added; these names must match the ones
                    // ApplyWebPartProperties reads.
                    CustomWebPartPropertyBag.Add("ActiveProjectHealthCalculatedConfiguration", activeProjectHealthCalculated);
                    CustomWebPartPropertyBag.Add("ActiveProjectHealthConfiguration", activeProjectHealth);
                    CustomWebPartPropertyBag.Add("GanttViewConfiguration", ganttView);
                    CustomWebPartPropertyBag.Add("TypesOfActiveProjectsConfiguration", typesOfActiveProjects);
                    CustomWebPartPropertyBag.Add("PhasesOfActiveProjectsConfiguration", phasesOfActiveProjects);
                    CustomWebPartPropertyBag.Add("OverallHealthOfActiveProjectsConfiguration", overallHealthOfActiveProjects);
                    CustomWebPartPropertyBag.Add("AtRiskProjectsConfiguration", atRiskProjects);
                    CustomWebPartPropertyBag.Add("PlannedversusActualEffortConfiguration", plannedVsActualEffort);

                    // The budget URL key ends in ViewUrl while the other four end in Url;
                    // ApplyWebPartProperties reads exactly these spellings.
                    CustomWebPartPropertyBag.Add("ActiveProjectBudgetConfigurationViewUrl", activeProjectBudgetViewUrl);
                    CustomWebPartPropertyBag.Add("TypesOfActiveProjectsConfigurationUrl", typesOfActiveProjectsViewUrl);
                    CustomWebPartPropertyBag.Add("PhasesOfActiveProjectsConfigurationUrl", phasesOfActiveProjectsViewUrl);
                    CustomWebPartPropertyBag.Add("OverallHealthOfActiveProjectsConfigurationUrl", overallHealthOfActiveProjectsViewUrl);
                    CustomWebPartPropertyBag.Add("PlannedversusActualEffortConfigurationUrl", plannedVsActualEffortViewUrl);

                    // local_List was assigned above, so the stored name is the title of the list
                    // actually resolved; when ListName was empty, this is the fallback list's
                    // title.
                    listname = webPart.ListName;
                    if (local_List != null)
                    {
                        listname = local_List.Title;
                    }
                    CustomWebPartPropertyBag.Add("ListName", listname);
                }
            }
            catch
            {
            }
        }

        //********************************************************************
        /// <summary>
        /// ApplyWebPartProperties
        /// </summary>
        /// <param name="RepEvent">ReplicationPackageEvent generating this operation</param>
        /// <param name="Web">Web Web being replicated</param>
        /// <param name="OperationHost">Operation Host</param>
        /// <param name="spContainerFile">SPFile containing this webpart</param>
        /// <param name="WebPartPropertyBag">Hashtable</param>
        /// <param name="CustomWebPartPropertyBag">Hashtable</param>
        /// <param name="WebPart">WebPart</param>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent,
                                                                   ReplicatorWebEntity Web,
                                                                   IEntityOperationHost OperationHost,
                                                                   SPFile spContainerFile,
                                                                   Hashtable WebPartPropertyBag,
                                                                   Hashtable CustomWebPartPropertyBag,
                                                                   ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                ReplicatorListEntity local_List = null;

                //*******************************************************
                // Get BambooWPProjectPortfolioDashboard properties
                //*******************************************************
                string activeProjectBudget = CustomWebPartPropertyBag["ActiveProjectBudgetConfiguration"].ToString();
                // Hashtable returns null for an absent key, so any entry missing from the bag
                // makes ToString throw, and the catch then exits before the web part is touched.
                string activeProjectHealthCalculated = CustomWebPartPropertyBag["ActiveProjectHealthCalculatedConfiguration"].ToString();
                string activeProjectHealth = CustomWebPartPropertyBag["ActiveProjectHealthConfiguration"].ToString();
                string ganttView = CustomWebPartPropertyBag["GanttViewConfiguration"].ToString();
                string typesOfActiveProjects = CustomWebPartPropertyBag["TypesOfActiveProjectsConfiguration"].ToString();
                string phasesOfActiveProjects = CustomWebPartPropertyBag["PhasesOfActiveProjectsConfiguration"].ToString();
                string overallHealthOfActiveProjects = CustomWebPartPropertyBag["OverallHealthOfActiveProjectsConfiguration"].ToString();
                string atRiskProjects = CustomWebPartPropertyBag["AtRiskProjectsConfiguration"].ToString();
                string plannedVsActualEffort = CustomWebPartPropertyBag["PlannedversusActualEffortConfiguration"].ToString();

                string activeProjectBudgetViewUrl = CustomWebPartPropertyBag["ActiveProjectBudgetConfigurationViewUrl"].ToString();
                string phasesOfActiveProjectsViewUrl = CustomWebPartPropertyBag["PhasesOfActiveProjectsConfigurationUrl"].ToString();
                string typesOfActiveProjectsViewUrl = CustomWebPartPropertyBag["TypesOfActiveProjectsConfigurationUrl"].ToString();
                string overallHealthOfActiveProjectsViewUrl = CustomWebPartPropertyBag["OverallHealthOfActiveProjectsConfigurationUrl"].ToString();
                string plannedVsActualEffortViewUrl = CustomWebPartPropertyBag["PlannedversusActualEffortConfigurationUrl"].ToString();

                // This is the title recorded by PersistPartProperties; the target web must hold a
                // list with the same title.
                string listName = CustomWebPartPropertyBag["ListName"].ToString();

                // Changes are made through this cast reference, so they reach the caller's web
                // part object even though the ref parameter itself is never reassigned.
                ProjectPortfolioDashboard webPart = (ProjectPortfolioDashboard)WebPart;
                {
                    if (string.IsNullOrEmpty(listName))
                    {
                        listName = LIST_NAME;
                    }

                    local_List = new ReplicatorListEntity();
                    // The list is resolved by title in the target web; a failure here aborts
                    // before any property is set.
                    local_List.SetSPList(Web, Web.GetSPWeb().Lists[listName]);

                    // View IDs are re-pointed before columns are processed, so the column pass
                    // works on the updated strings.
                    processViewsInbound(local_List, ref activeProjectBudget, "/SerializeBarChart/View", 
                                        activeProjectBudgetViewUrl);
                    processViewsInbound(local_List, ref typesOfActiveProjects, "/ViewConfigurationTypesOfActiveProjects/View", 
                                        typesOfActiveProjectsViewUrl);
                    processViewsInbound(local_List, ref phasesOfActiveProjects, "/ViewConfigurationPhasesOfActivePro/View", 
                                        phasesOfActiveProjectsViewUrl);
                    processViewsInbound(local_List, ref overallHealthOfActiveProjects, "/ViewConfigurationOverallHealthOfActivePro/View",
                                        overallHealthOfActiveProjectsViewUrl);
                    processViewsInbound(local_List, ref plannedVsActualEffort, "/PlannedversusActualEffortConfiguration/View",
                                        plannedVsActualEffortViewUrl);

                    // Each helper catches its own exceptions, so a string that fails to parse, or
                    // a field that cannot be matched, stays as it was while the remaining passes
                    // continue.
                    processColumnsInbound("/ViewConfigurationGanttView/ViewColumns/ViewColumn", local_List, ref ganttView);
                    // After its view pass, the budget string is processed twice more; each call
                    // reparses the string produced by the previous one, so the X-axis edits
                    // survive into the Y-axis pass.
                    processColumnsInbound("/SerializeBarChart/XAxis/Columns/Column", local_List, ref activeProjectBudget);
                    processColumnsInbound("/SerializeBarChart/YAxis/Columns/Column", local_List, ref activeProjectBudget);
                    // Both health strings use the same XPath but are separate strings, each
                    // updated on its own.
                    processColumnsInbound("/ViewConfigurationActiveProjectHealthView/ViewColumns/ViewColumn",
                                                               local_List, ref activeProjectHealthCalculated);
                    processColumnsInbound("/ViewConfigurationActiveProjectHealthView/ViewColumns/ViewColumn", local_List,
                                         ref activeProjectHealth);
                    processColumnsInbound("/ViewConfigurationTypesOfActiveProjects/XAxis/Columns/Column", local_List, 
                                         ref typesOfActiveProjects);
                    processColumnsInbound("/ViewConfigurationTypesOfActiveProjects/YAxis/Columns/Column", local_List, 
                                        ref typesOfActiveProjects);
                    processColumnsInbound("/ViewConfigurationPhasesOfActivePro/XAxis/Columns/Column", local_List, 
                                         ref phasesOfActiveProjects);
                    processColumnsInbound("/ViewConfigurationPhasesOfActivePro/YAxis/Columns/Column", local_List, 
                                        ref phasesOfActiveProjects);
                    processColumnsInbound("/ViewConfigurationOverallHealthOfActivePro/XAxis/Columns/Column", local_List,
                                        ref overallHealthOfActiveProjects);
                    processColumnsInbound("/ViewConfigurationOverallHealthOfActivePro/YAxis/Columns/Column", local_List,
                                        ref overallHealthOfActiveProjects);

                    // The at-risk and Gantt configurations have no view entry in the bag, so only
                    // their columns are remapped.
                    processColumnsInbound("/ViewConfigurationAtRiskPro/ViewColumns/ViewColumn", local_List, 
                                        ref atRiskProjects);

                    processColumnsInbound("/PlannedversusActualEffortConfiguration/XAxis/Columns/Column", 
                                        local_List, ref plannedVsActualEffort);
                    processColumnsInbound("/PlannedversusActualEffortConfiguration/YAxis/Columns/Column", 
                                        local_List, ref plannedVsActualEffort);
    
                    //*******************************************************
                    // Set Bamboo Project Portfolio Dashboard properties
                    //*******************************************************
                    webPart.ActiveProjectBudgetConfiguration = activeProjectBudget;
                    // These assignments run only when every bag read above succeeded; past that
                    // point the helpers cannot abort them.
                    webPart.ActiveProjectHealthCalculatedConfiguration = activeProjectHealthCalculated;
                    webPart.ActiveProjectHealthConfiguration = activeProjectHealth;
                    webPart.GanttViewConfiguration = ganttView;
                    webPart.TypesOfActiveProjectsConfiguration = typesOfActiveProjects;
                    webPart.PhasesOfActiveProjectsConfiguration = phasesOfActiveProjects;
                    webPart.OverallHealthOfActiveProjectsConfiguration = overallHealthOfActiveProjects;
                    webPart.AtRiskProjectsConfiguration = atRiskProjects;
                    webPart.PlannedversusActualEffortConfiguration = plannedVsActualEffort;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// PostSaveWebPart
        /// </summary>
        /// <param name="RepEvent">The event that is being carried out</param>
        /// <param name="Web">ReplicatorWebEntity that is target of Web Part application while in replication operation</param>
        /// <param name="OperationHost">IEntityOperationHost for the operation being serviced</param>
        /// <param name="spContainerFile">A reference to the SharePoint web part file the web part properties are being applied to</param>
        /// <param name="WebPartPropertyBag">wpPropertyBag for the Web Part</param>
        /// <param name="CustomWebPartPropertyBag">WebPartCustomDataBag for the Web Part</param>
        /// <param name="WebPart">A reference to the web part</param>
        public Boolean PostSaveWebPart(ReplicationPackageEvent RepEvent,
                                                                        ReplicatorWebEntity Web,
                                                                        IEntityOperationHost OperationHost,
                                                                        SPFile spContainerFile,
                                                                        Hashtable WebPartPropertyBag,
                                                                        Hashtable CustomWebPartPropertyBag,
                                                                        ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // No post-save work is done for this web part; the handler always returns false.
            return false;
        }

        #endregion
    }
}
