/*
 * Carries a group e-mail web part's list, view, e-mail column and site group selections from a
 * source web to a target web. PersistPartProperties resolves the list and view on the source and
 * keeps the view by URL. It also wraps the e-mail column in a field entity and each selected site
 * group in a group entity, and puts all of these in the custom property bag.
 * ApplyWebPartProperties reads them back, finds the list by title and the view by URL in the
 * target web, and writes target IDs onto the part. resolveGroups turns saved group entities into a
 * semicolon-separated string of target group IDs.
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
	class BambooGroupEmailWebPartHandler : IWebPartHandler
	{
		#region IWebPartHandler Members

		/// <summary>
		/// Failures inside the try are swallowed. An exception before the final adds leaves the
		/// four Bamboo keys out of the bag, but an e-mail column entry that was already added
		/// stays.
		/// </summary>
		public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, 
											Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
											IEntityOperationHost OperationHost, 
											Microsoft.SharePoint.SPFile spContainerFile, 
											Hashtable WebPartPropertyBag, 
											ref Hashtable CustomWebPartPropertyBag, 
											WebPart WebPart)
		{
			string ppListName = string.Empty;
			string ppViewURL = string.Empty;
			string ppViewName = string.Empty;
			Guid ppViewGuid = Guid.Empty;
			ReplicatorListEntity ppList = null;
			ArrayList groupNames = null;

			Bamboo.WebParts.GroupEmail wpTarget = (Bamboo.WebParts.GroupEmail)WebPart;
			{
				try
				{
					ppListName = wpTarget.ListSource;
					if (!string.IsNullOrEmpty(ppListName))
					{
						ppList = new Brabefen.Replicator.Entities.ReplicatorListEntity();
						// The list is looked up by the part's ListSource, but the list's own title
						// is what gets stored for apply.
						ppList.SetSPList(Web, Web.GetSPWeb().Lists[ppListName]);
						if (!string.IsNullOrEmpty(wpTarget.ListViewGuidID))
						{
							// A view ID is only resolved when one is set. Its URL and title are
							// kept so the view can be matched on the target.
							ppViewGuid = new Guid(wpTarget.ListViewGuidID);
							Microsoft.SharePoint.SPView spView = ppList.GetViews()[ppViewGuid];
							ppViewURL = spView.Url;
							ppViewName = spView.Title;
						}
						ppListName = ppList.Title;

						string WPListEmailColumn = wpTarget.ListEmailColumn;
						string WPListEmailColumnGuidID = wpTarget.ListEmailColumnGuidID;
						if (!string.IsNullOrEmpty(WPListEmailColumn))
						{
							Lorvevex.Replicator.SharePointEntities.ppField WPGroupEmailField = null;
							try
							{
								// This step is gated on ListEmailColumn, but the field is looked
								// up by the value of ListEmailColumnGuidID as an internal name. A
								// failed lookup just leaves the bag without the field entry.
								WPGroupEmailField = new Lorvevex.Replicator.SharePointEntities.ppField(ppList, ppList.GetFields().GetFieldByInternalName(WPListEmailColumnGuidID));
								CustomWebPartPropertyBag.Add("ppListEmailColumnField", WPGroupEmailField);
							}
							catch
							{}
						}
					}
					groupNames = new ArrayList();
					if (!string.IsNullOrEmpty(wpTarget.ListGroup))
					{
						// ListGroup holds semicolon-separated numeric group IDs from the source
						// site's root web. Any entry that throws is skipped, such as the empty
						// entry after the trailing semicolon in "3;7;". So "3;7;" yields at most
						// two group entities.
						foreach (string groupId in wpTarget.ListGroup.Split(';'))
						{
							try
							{
								ReplicatorSiteEntity currentSite = Web.ParentSite;
								Microsoft.SharePoint.SPGroup spFoundGroup = currentSite.GetSPSite().RootWeb.Groups.GetByID(Convert.ToInt32(groupId));
								Brabefen.Replicator.Entities.ReplicatorGroupEntity replicatorGroup = new Brabefen.Replicator.Entities.ReplicatorGroupEntity();
								replicatorGroup.SetSPGroup(currentSite, spFoundGroup);
								groupNames.Add(replicatorGroup);
							}
							catch{}
						}
					}

					CustomWebPartPropertyBag.Add("BambooViewURL", ppViewURL);
					CustomWebPartPropertyBag.Add("BambooViewName", ppViewName);
					CustomWebPartPropertyBag.Add("BambooListName", ppListName);
					// An empty list is stored even when no groups are selected. Apply then
					// resolves it to an empty string for both group properties.
					CustomWebPartPropertyBag.Add("BambooWPGroups", groupNames);
				}
				catch{}
			}
		}

		/// <summary>
		/// Errors are swallowed here, including the view-not-found exception thrown below.
		/// Properties already assigned before a failure stay on the part.
		/// </summary>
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
			string ppViewName = string.Empty;

			try
			{
				if (CustomWebPartPropertyBag.ContainsKey("BambooViewName"))
				{
					// Missing keys leave these values empty, and an empty list name skips the
					// whole list section below.
					ppViewName = CustomWebPartPropertyBag["BambooViewName"].ToString();
				}
				if (CustomWebPartPropertyBag.ContainsKey("BambooViewURL"))
				{
					ppViewURL = CustomWebPartPropertyBag["BambooViewURL"].ToString();
				}
				if (CustomWebPartPropertyBag.ContainsKey("BambooListName"))
				{
					ppListName = CustomWebPartPropertyBag["BambooListName"].ToString();
				}

				Bamboo.WebParts.GroupEmail wpTarget = (Bamboo.WebParts.GroupEmail)WebPart;
				if (!string.IsNullOrEmpty(ppListName))
				{
					ReplicatorListEntity ppList = new Brabefen.Replicator.Entities.ReplicatorListEntity();
					// The list is matched by the title stored at persist time, and the target
					// list's ID replaces the source one.
					ppList.SetSPList(Web, Web.GetSPWeb().Lists[ppListName]);
					Guid ppListGuid = ppList.EntityId;
					wpTarget.ListSource = ppListName;
					wpTarget.ListSourceGuidID = ppListGuid.ToString();

					if (!string.IsNullOrEmpty(ppViewURL))
					{
						// The saved view URL locates the view in the target list. The target
						// view's ID is written together with the saved view name.
						Microsoft.SharePoint.SPView spView = ppList.FindExistingView(ppViewURL);
						if (spView != null)
						{
							Guid spViewGuid = Guid.Empty;
							spViewGuid = spView.ID;
							wpTarget.ListView = ppViewName;
							wpTarget.ListViewGuidID = spViewGuid.ToString();
						}
						else
						{
							throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", ppViewURL));
						}
					}

					// A Hashtable returns null for a missing key, so this check also covers a bag
					// without the e-mail column entry.
					if (CustomWebPartPropertyBag["ppListEmailColumnField"] != null)
					{

						Lorvevex.Replicator.SharePointEntities.ppField ppField = (Lorvevex.Replicator.SharePointEntities.ppField)CustomWebPartPropertyBag["ppListEmailColumnField"];
						// The field entity is bound to the target list before its InternalName is
						// copied into ListEmailColumnGuidID.
						ppField.SetContext(ppList);
						wpTarget.ListEmailColumnGuidID = ppField.InternalName;
					}
				}
				if (CustomWebPartPropertyBag.ContainsKey("BambooWPGroups"))
				{
					ArrayList ppFields = (ArrayList) CustomWebPartPropertyBag["BambooWPGroups"];
					string groupSelectionString = wpTarget.ListGroup;
					string selectedGroupIds = wpTarget.CheckListSiteGroupGuidID;
					string oldName = string.Empty;

					// The selection is rebuilt from the saved groups whose source IDs it holds,
					// so the target selects the same groups as the source.
					ArrayList selectedFields = new ArrayList();
					foreach (ReplicatorGroupEntity groupTitle in ppFields)
					{
						if (Array.IndexOf((selectedGroupIds ?? string.Empty).Split(';'), groupTitle.Id) >= 0)
						{
							selectedFields.Add(groupTitle);
						}
					}
					// Both strings are rebuilt from target IDs: the group list from all saved
					// groups, and the checked string from the filtered subset. With no saved
					// groups, both become empty.
					resolveGroups(Web, ppFields, ref groupSelectionString);
					resolveGroups(Web, selectedFields, ref selectedGroupIds);

					wpTarget.ListGroup = groupSelectionString;
					wpTarget.CheckListSiteGroupGuidID = selectedGroupIds;
				}
			}
			catch{}
		}

		/// <summary>
		/// Each saved group is re-parented to the target web and looked up in the target site. The
		/// found IDs are joined with a trailing semicolon, so target IDs 12 and 15 give "12;15;".
		/// groupIds is only replaced after the whole loop, so if any lookup throws or GroupNames is
		/// null, the caller's string keeps its old value.
		/// </summary>
		private void resolveGroups(Brabefen.Replicator.Entities.ReplicatorWebEntity Web, ArrayList GroupNames, ref string groupIds)
		{
			string oldId = groupIds;
			string newId = string.Empty;
			try
			{
				if (GroupNames != null)
				{
					foreach (Brabefen.Replicator.Entities.ReplicatorGroupEntity groupTitle in GroupNames)
					{
						groupTitle.ParentEntity = Web;
						ReplicatorGroupEntity foundGroup = groupTitle.FindGroup(null, Web.ParentSite, false, true);
						newId = newId + foundGroup.Id + ";";
					}
					groupIds = newId;
				}
			}
			catch{}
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
