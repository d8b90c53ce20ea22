/*
 * Carries a chart web part's SharePoint data-source settings from a source web to a target web
 * during replication. PersistPartProperties parses the part's XML configuration and turns its site
 * URL, list and view into replicator entities and a view URL. It stores these, with the raw XML,
 * in the custom property bag. ApplyWebPartProperties runs on the target: it re-binds those
 * entities to the target web, rewrites the matching XML nodes with target values and assigns the
 * XML back to the part. The bag keys written by persist are the ones apply reads, so the two
 * methods must stay in step.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
	class BambooChartPlusWebPartHandler : IWebPartHandler
	{

		#region IWebPartHandler Members

		/// <summary>
		/// Every failure here is swallowed, including a cast or XML parse error. The bag entries
		/// are only added at the end, so an early failure leaves the bag without any of this
		/// handler's keys.
		/// </summary>
		public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, 
											Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
											IEntityOperationHost OperationHost, 
											Microsoft.SharePoint.SPFile spContainerFile, 
											Hashtable WebPartPropertyBag, 
											ref Hashtable CustomWebPartPropertyBag, 
											WebPart WebPart)
		{
			SPUrlEntity chartUrl = null;
			ReplicatorListEntity chartList = null;
			string siteUrl = string.Empty;
			string listName = string.Empty;
			string viewName = string.Empty;
			string viewUrl = string.Empty;
			string listGuid = string.Empty;
			Guid viewGuid = Guid.Empty;

			try
			{
				Bamboo.WebParts.Chart wp = (Bamboo.WebParts.Chart)WebPart;
				{
					string sharepointConfiguration = wp.SharePointConfiguration;
					// Only SharePoint-sourced charts with a configuration are parsed. For any
					// other type the defaults below are still stored, including null for the site
					// URL entity and the list.
					if ((wp.DataSourcesType == "SP")&&(!string.IsNullOrEmpty(sharepointConfiguration)))
					{
						XmlDocument xmlDoc = new XmlDocument();
						xmlDoc.LoadXml(sharepointConfiguration);

						siteUrl = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SPConfig/SiteUrl");
						if (!string.IsNullOrEmpty(siteUrl))
						{
							chartUrl = new SPUrlEntity();
							// The URL is bound to the source web so that apply can re-bind it to
							// the target web.
							chartUrl.SetContext(Web, siteUrl);
						} // End if

						listName = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SPConfig/ListName");
						if (!string.IsNullOrEmpty(listName))
						{
							// A list title that cannot be resolved on the source web leaves
							// chartList null instead of aborting. Apply then skips the list, view
							// and field remapping.
							try
							{
								chartList = new ReplicatorListEntity();
								chartList.SetSPList(Web, Web.GetSPWeb().Lists[listName]);
							}
							catch
							{
								chartList = null;
							} // End try-catch
						} // End if

						// The value read from the ViewGuid node is parsed as the view ID. An
						// exception from parsing or from the view lookup is ignored and leaves
						// viewUrl empty.
						listGuid = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SPConfig/ViewGuid");
						viewName = BambooViewColumnHelper.GetNodeValue(xmlDoc, "./SPConfig/ViewName");
						if (!string.IsNullOrEmpty(listGuid) && chartList != null)
						{
							try
							{
								viewGuid = new Guid(listGuid);
								if (viewGuid != Guid.Empty)
								{
									// The view is kept by URL, and apply uses that URL to find the
									// matching view in the target list.
									viewUrl = chartList.GetViews()[viewGuid].Url;
								} // End if
							}
							catch
							{} // End try-catch
						} // End if
					} // End if

					// Hashtable.Add throws when a key is already present. The outer catch swallows
					// that, and the remaining adds are skipped.
					CustomWebPartPropertyBag.Add("BambooSharePointConfiguration", sharepointConfiguration);
					CustomWebPartPropertyBag.Add("ppSiteUrl", chartUrl);
					CustomWebPartPropertyBag.Add("viewUrl", viewUrl);
					CustomWebPartPropertyBag.Add("viewName", viewName);
					CustomWebPartPropertyBag.Add("viewGuid", viewGuid);
					CustomWebPartPropertyBag.Add("chartList", chartList);

				} // End using
			}
			catch
			{} // End try-catch			
		} // End Method
		
		/// <summary>
		/// Every failure is rethrown, so a view missing on the target aborts this part's apply.
		/// When the bag holds the XML but the part is not SharePoint-sourced, xmlDoc stays null and
		/// the saved string is assigned back unchanged.
		/// </summary>
		public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, 
											Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
											IEntityOperationHost OperationHost, 
											Microsoft.SharePoint.SPFile spContainerFile, 
											Hashtable WebPartPropertyBag, 
											Hashtable CustomWebPartPropertyBag, 
											ref WebPart WebPart)
		{
			try
			{
				Bamboo.WebParts.Chart wp = (Bamboo.WebParts.Chart)WebPart;
				{
					XmlDocument xmlDoc = null;
					if (CustomWebPartPropertyBag.ContainsKey("BambooSharePointConfiguration"))
					{
						string sharepointConfiguration = (string)CustomWebPartPropertyBag["BambooSharePointConfiguration"];
						if ((wp.DataSourcesType == "SP")&&(!string.IsNullOrEmpty(sharepointConfiguration)))
						{
							xmlDoc = new XmlDocument();
							xmlDoc.LoadXml(sharepointConfiguration);

							if (CustomWebPartPropertyBag.ContainsKey("ppSiteUrl") && CustomWebPartPropertyBag["ppSiteUrl"] != null)
							{
								SPUrlEntity chartUrl = (SPUrlEntity)CustomWebPartPropertyBag["ppSiteUrl"];
								// ContextUrl is read after SetContext(Web), so the SiteUrl node
								// gets the URL as resolved against the target web.
								chartUrl.SetContext(Web);
								BambooViewColumnHelper.SetNodeValue(xmlDoc, "./SPConfig/SiteUrl", chartUrl.ContextUrl);
							} // End if

							ReplicatorListEntity chartList = null;
							if (CustomWebPartPropertyBag.ContainsKey("chartList") && CustomWebPartPropertyBag["chartList"] != null)
							{
								// If the list was not found at persist time, the stored value is
								// null and the list remap is skipped.
								chartList = (ReplicatorListEntity)CustomWebPartPropertyBag["chartList"];
								// The list is found on the target by the title saved at persist
								// time. Both the ListName and ListGuid nodes are then rewritten
								// from the target list, so the GUID in the XML is the target one.
								chartList.SetSPList(Web, Web.GetSPWeb().Lists[chartList.Title]);
								BambooViewColumnHelper.SetNodeValue(xmlDoc, "./SPConfig/ListName", chartList.Title);
								BambooViewColumnHelper.SetNodeValue(xmlDoc, "./SPConfig/ListGuid", chartList.EntityId.ToString());
							} // End if

							// The viewName key only serves as a presence check. The view is
							// located by its saved URL, and the target view's own ID and title are
							// written. A view that is not found raises the not-found error, which
							// the outer catch rethrows.
							if ((chartList != null) && CustomWebPartPropertyBag.ContainsKey("viewName"))
							{
								string viewName = CustomWebPartPropertyBag["viewName"].ToString();
								string viewUrl = CustomWebPartPropertyBag["viewUrl"].ToString();

								Microsoft.SharePoint.SPView spView = chartList.FindExistingView(viewUrl);
								if (spView != null)
								{
									BambooViewColumnHelper.SetNodeValue(xmlDoc, "./SPConfig/ViewGuid", spView.ID.ToString());
									BambooViewColumnHelper.SetNodeValue(xmlDoc, "./SPConfig/ViewName", spView.Title);
								} // End if
								else
								{
									throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", viewUrl));
								} // End if-else
							} // End if

							/* Fetch Fields */
							if (chartList != null)
							{
								// Passes the X-axis field's internal-name and display-name node
								// paths, together with the target list, to the helper.
								BambooViewColumnHelper.SetColumnInformation(xmlDoc, chartList, "./SPConfig/XAxis/Field/InternalName", "./SPConfig/XAxis/Field/DisplayName");
							} // End if

							if (chartList != null)
							{
								// Does the same for every YAxisItem node, using paths relative to
								// each item.
								BambooViewColumnHelper.SetColumnInformationMultiNode(xmlDoc, chartList, "./SPConfig/YAxis/YAxisItems/YAxisItem", "./Field/InternalName", "./Field/DisplayName");
							} // End if
						} // End if

						if (xmlDoc != null)
						{
							// InnerXml serializes the edited document, and that text replaces the
							// saved string.
							sharepointConfiguration = xmlDoc.InnerXml;
						} // End if

						wp.SharePointConfiguration = sharepointConfiguration;
					} // End if
				} // End using
			}
			catch
			{
				throw;
			} // End try-catch
		} // End method

		public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, 
										Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
										IEntityOperationHost OperationHost, 
										Microsoft.SharePoint.SPFile spContainerFile, 
										Hashtable WebPartPropertyBag, 
										Hashtable CustomWebPartPropertyBag, 
										ref WebPart WebPart)
		{
			// Does no post-save work and returns false.
			return false;
		} // End method

		#endregion
	} // End class
}
