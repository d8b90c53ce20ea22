/*
 * Carries a tree view web part's list, main view and set of selected views from a source web to a
 * target web. Persist looks up the list and each view by ID on the source. It stores the list
 * title, the main view's URL and name, the selected views' URLs and the selected names in the bag.
 * Apply finds the list by title and each view by URL in the target web, then writes the target
 * list ID, view IDs and view titles onto the part. Views are matched across webs by URL, and only
 * IDs found on the target are written.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
	class BambooTreeViewWebPartHandler : IWebPartHandler
	{
		#region IWebPartHandler Members

		public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, 
											Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
											IEntityOperationHost OperationHost, 
											Microsoft.SharePoint.SPFile spContainerFile, 
											Hashtable WebPartPropertyBag, 
											ref Hashtable CustomWebPartPropertyBag, 
											WebPart WebPart)
		{
			string viewUrl = string.Empty;
			string viewName = string.Empty;
			string listName = string.Empty;
			ArrayList ppSelectedViewUrls = new ArrayList();
			string ppSelectedViewNames = string.Empty;
			ReplicatorListEntity list = null;

			try
			{
				// This only runs when the source property bag has a ListName entry. Any error,
				// such as an empty or invalid ViewGuid, is swallowed. Because the adds come after
				// all lookups, such an error leaves the bag without these keys.
				if (WebPartPropertyBag.Contains("ListName"))
				{
					Bamboo.WebParts.TreeView wp = (Bamboo.WebParts.TreeView)WebPart;
					{
						listName = wp.ListName;
						
						list = new Brabefen.Replicator.Entities.ReplicatorListEntity();
						list.SetSPList(Web, Web.GetSPWeb().Lists[listName]);
						
						Guid listViewGuid = new Guid(wp.ViewGuid);
						ppSelectedViewNames = wp.SelectedViewsName;
						viewName = wp.ViewName; 
						viewUrl = list.GetViews()[listViewGuid].Url;

						// SelectedViewsGUID is semicolon-separated and empty entries are skipped.
						// So "a;b;" gives two URLs, one per ID, in the same order.
						string[] selectedListViewGuids = wp.SelectedViewsGUID.Split(';');
						foreach (string selectedListViewGuid in selectedListViewGuids)
						{
							if (!string.IsNullOrEmpty(selectedListViewGuid))
							{
								Guid selectedListViewGuidId = new Guid(selectedListViewGuid);
								string selectedViewUrl = list.GetViews()[selectedListViewGuidId].Url;
								ppSelectedViewUrls.Add(selectedViewUrl);
							}
						}
					}
					CustomWebPartPropertyBag.Add("BambooViewURL", viewUrl);
					CustomWebPartPropertyBag.Add("BambooViewName", viewName);
					// The list's own title is stored rather than the ListName value, and apply
					// uses it to find the list on the target.
					listName = list.Title;
					CustomWebPartPropertyBag.Add("BambooListName", listName);
					CustomWebPartPropertyBag.Add("BambooSelectedViewUrls", ppSelectedViewUrls);
					CustomWebPartPropertyBag.Add("BambooSelectedViewNames", ppSelectedViewNames);
				}
			}
			catch{}
		}

		public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, 
											Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
											IEntityOperationHost OperationHost, 
											Microsoft.SharePoint.SPFile spContainerFile, 
											Hashtable WebPartPropertyBag, 
											Hashtable CustomWebPartPropertyBag, 
											ref WebPart WebPart)
		{
			string ppViewURL = string.Empty;
			string ppListName = string.Empty;
			ArrayList ppSelectedViewUrls = null;
			string ppSelectedViewNames = string.Empty;
			string ppViewName = string.Empty;

			try
			{
				// A bag from a failed or skipped persist lacks these keys: the list name is then
				// null and the whole apply is skipped.
				ppViewName = (string)CustomWebPartPropertyBag["BambooViewName"];
				ppViewURL = (string)CustomWebPartPropertyBag["BambooViewURL"];
				ppListName = (string)CustomWebPartPropertyBag["BambooListName"];
				ppSelectedViewNames = (string)CustomWebPartPropertyBag["BambooSelectedViewNames"];
				// A missing selected-URL entry leaves ppSelectedViewUrls null. That skips the
				// selected-view rewrite and keeps the part's current selection.
				if (CustomWebPartPropertyBag["BambooSelectedViewUrls"] != null)
				{
					ppSelectedViewUrls = (ArrayList)CustomWebPartPropertyBag["BambooSelectedViewUrls"];
				}
				
				if (!string.IsNullOrEmpty(ppListName))
				{
					Bamboo.WebParts.TreeView wp = (Bamboo.WebParts.TreeView)WebPart;
					{
						ReplicatorListEntity list = new Brabefen.Replicator.Entities.ReplicatorListEntity();
						list.SetSPList(Web, Web.GetSPWeb().Lists[ppListName]);
						Guid listGuid = list.EntityId;
						wp.ListName = ppListName;
						// ListName and ListGuid are set before the view checks. A later not-found
						// error leaves them already updated and is rethrown to the caller.
						wp.ListGuid = listGuid.ToString(); 
							
						if (!string.IsNullOrEmpty(ppViewURL))
						{
							Microsoft.SharePoint.SPView spView = list.FindExistingView(ppViewURL);
							if (spView != null)
							{
								Guid spViewGuid = Guid.Empty;
								spViewGuid = spView.ID;
								wp.ViewName = ppViewName;
								wp.ViewGuid = spViewGuid.ToString();
							}
							else
							{
								throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", ppViewURL));
							}
						}

						string viewGUIDs = string.Empty;
						if (ppSelectedViewUrls != null)
						{
							// The names are rebuilt from the target views' titles instead of using
							// the saved names. Both strings end with a semicolon, so two found
							// views titled A and B give "A;B;" plus two IDs each followed by a
							// semicolon.
							ppSelectedViewNames = string.Empty;
							foreach (string ppSelectedViewUrl in ppSelectedViewUrls)
							{
								// Any selected view not found in the target list stops the rewrite
								// with the not-found error. SelectedViewsName and
								// SelectedViewsGUID then stay unchanged.
								Microsoft.SharePoint.SPView seletedView = list.FindExistingView(ppSelectedViewUrl);
								if (seletedView != null)
								{
									Guid spViewGuid = Guid.Empty;
									spViewGuid = seletedView.ID;
									viewGUIDs = viewGUIDs + spViewGuid.ToString() + ";";
									ppSelectedViewNames = ppSelectedViewNames + seletedView.Title + ";";
								}
								else
								{
									throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", ppViewURL));
								}
							}
							wp.SelectedViewsName = ppSelectedViewNames;
							wp.SelectedViewsGUID = viewGUIDs;
						}
					}
				}
			}
			catch
			{
				throw;
			}
		}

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
		}

		#endregion
	}
}
