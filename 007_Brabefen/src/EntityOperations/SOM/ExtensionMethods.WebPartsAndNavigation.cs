/*
 * Extension methods that tie replication entities to SharePoint server objects for web parts, web
 * part connections, page files and site navigation, and read or write those objects. The web part
 * lookups open an SPLimitedWebPartManager on the page file and wrap each part in a WebPartEntity
 * through SetWebPart. They then compare each part's zone, index, title, type or ID against the
 * request, and GetWebPartZone supplies the zone, sometimes under a temporary HttpContext. The
 * navigation methods copy a source web's navigation, flags, publishing settings and page listing
 * into a SiteNavigationEntity, and UpdateNavigation later writes these to a target web and clones
 * the node tree.
 */
using System;
using System.Collections;





using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Navigation;

using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

using Brabefen.Replicator.Utilities;
using System.Collections.Generic;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;


namespace Brabefen.EntityOperations.SOM
{
	public static partial class ExtensionMethods
	{

		/// <summary>
		/// Tries the zone lookup without touching HttpContext first, and repeats it with a
		/// temporary context only if that gives a null or empty zone. The result can still be empty
		/// or null when both attempts and the cast fallback fail.
		/// </summary>
		public static string GetWebPartZone(this WebPartPageEntity WebPartPageEntity, WebPartEntity WebPartEntity)
		{
			string sZone = string.Empty;

			// attempt to retrieve Zone info without setting a new http context
			sZone = GetWebPartZone(WebPartPageEntity, WebPartEntity, false);

			// zone is blank, so use a new
			if(string.IsNullOrEmpty(sZone))
			{
				// zone attempts 2
				sZone = GetWebPartZone(WebPartPageEntity, WebPartEntity, true);
			}

			return sZone;

			
		}


		/// <summary>
		/// Returns the part's zone ID, or an empty or null string. It opens a Shared-scope manager
		/// on the page URL, finds the part by UniqueID and asks GetZoneID. If that gives nothing,
		/// it casts the part to the SharePoint WebPart type and reads ZoneID. Every attempt
		/// swallows its own exceptions.
		/// </summary>
		public static string GetWebPartZone(this WebPartPageEntity WebPartPageEntity, WebPartEntity WebPartEntity, bool SetHttpContext)
		{
			ReplicatorWebEntity wr = WebPartPageEntity.ParentWeb;
			SPFile wpFile = WebPartPageEntity.GetWebPartPageFile();
			System.Web.UI.WebControls.WebParts.WebPart wp = WebPartEntity.GetWebPart();
			string sZone = string.Empty;
			// Records whether this call installed the context, so the cleanup below clears only a
			// context it created and leaves a caller's context in place.
			bool bRemoveNewContext = false;
			
			// create a fake context if one isn't available. SPLimitedWebPartManager.GetZoneID
			// requires a context for retrieving some internal hierarchic info
			if(SetHttpContext)
			{
				try
				{
					// A context is built only when none exists; an existing request context is
					// used as it is.
					if(System.Web.HttpContext.Current == null)
					{
						bRemoveNewContext = true;
						using(System.IO.StringWriter sw = new System.IO.StringWriter())
						{
							// The request targets the web's URL with an empty file name and query
							// string, and the response writes into the StringWriter.
							System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.HttpRequest("", wr.GetSPWeb().Url, ""), new System.Web.HttpResponse(sw));
							// PageBase.PageLoad needs this to be able to determine SPWeb.
							System.Web.HttpContext.Current.Items["HttpHandlerSPWeb"] = wr.GetSPWeb();
						}
					}
				}
				catch
				{

				}
			}

			// The manager comes from the web returned by GetSPWeb and always uses Shared scope,
			// whatever WebPartScope the page entity holds.
			using(SPLimitedWebPartManager spLWPM = wr.GetSPWeb().GetLimitedWebPartManager(wpFile.Url, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared))
			{
				// Looks up the part held by the entity by its UniqueID, so this manager's own copy
				// of that part is the one queried.
				using(System.Web.UI.WebControls.WebParts.WebPart spLWP = spLWPM.WebParts[wp.UniqueID])
				{
					try
					{
						if(string.IsNullOrEmpty(sZone))
						{
							sZone = spLWPM.GetZoneID(spLWP);
						}
					}
					catch
					{

					}
					finally
					{
						// The manager's Web is disposed and the temporary context is cleared here,
						// so the cast fallback below runs without that context.
						if(spLWPM != null && spLWPM.Web != null)
						{
							spLWPM.Web.Dispose();
						}

						// only remove the current context if we created one earlier
						try
						{
							if(System.Web.HttpContext.Current != null && bRemoveNewContext)
							{
								System.Web.HttpContext.Current = null;
							}
						}
						catch

						{
						}


					}
				}

			}


			try
			{
					
				// try to find it using a web part cast
				if(string.IsNullOrEmpty(sZone))
				{
					// If the part is not a SharePoint WebPart, this cast throws and the catch
					// leaves sZone as it was.
					Microsoft.SharePoint.WebPartPages.WebPart oDSPart = (Microsoft.SharePoint.WebPartPages.WebPart)wp;
					{
						sZone = oDSPart.ZoneID;
					}
				}

			}
			catch
			{
				
			}

			return sZone;
		}


		/// <summary>
		/// Scans the visible parts and keeps the last one that fits four tests. Its zone must equal
		/// ZoneId, ignoring case, and its ZoneIndex must equal ZoneIndex. Its type must equal
		/// WebPartType, or any type passes when WebPartType is null. A ListViewWebPart, when
		/// ParentListTitle is given, must also be bound to a list with that title. Returns null
		/// when no part fits.
		/// </summary>
		public static System.Web.UI.WebControls.WebParts.WebPart FindExistingWebPartByZone(this WebPartPageEntity WebPartPageEntity, string ZoneId, int ZoneIndex, string Title, Type WebPartType, string ParentListTitle, int FileLevel, IEntityOperationHost OperationHost)
		{
			System.Web.UI.WebControls.WebParts.WebPart part = null;
			SPWeb oParentSPWeb = WebPartPageEntity.ParentWeb.GetSPWeb();
			SPFile wpFile = WebPartPageEntity.GetWebPartPageFile();
			// The manager uses the page entity's WebPartScope cast to PersonalizationScope, and
			// both the manager and its Web are disposed before returning.
			SPLimitedWebPartManager mngr = wpFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);

			

			//////////////////////////////////////////////////////////////////////////////
			// Getting the web part
			foreach (System.Web.UI.WebControls.WebParts.WebPart wp in mngr.WebParts)
			{
				WebPartEntity wpr = new WebPartEntity();
				// Wrapping fills the entity's name and Id and gives GetWebPartZone an entity to
				// resolve the zone for.
				wpr.SetWebPart(WebPartPageEntity, wp, OperationHost);

				if (!wp.Visible)
				{
					continue;
				}

				string sZone = string.Empty;

				////////////////////////////////////////////////
				//  Check for Zone
				try
				{
					// A failed zone lookup leaves the zone empty, which fails the match below
					// instead of stopping the scan.
					sZone = WebPartPageEntity.GetWebPartZone(wpr);
				}
				catch { }


				// The zone comparison ignores case, so "Left" matches "LEFT". ZoneId must not be
				// null here, because ToUpper is called on it.
				if (sZone != null && sZone.Length > 0 && sZone.ToUpper().Equals(ZoneId.ToUpper()) && wp.ZoneIndex == ZoneIndex)
				{
					////////////////////////////////////////////////
					//  Check for Type
					if (wp.GetType() == WebPartType || WebPartType == null)
					{
						bool blnBoolean = false;

						//////////////////////////////////////////////////////////////////////
						// For ListViewWebParts, check parent list as well
						if (wp.GetType() == typeof(Microsoft.SharePoint.WebPartPages.ListViewWebPart) && !string.IsNullOrEmpty(ParentListTitle))
						{
							Microsoft.SharePoint.WebPartPages.ListViewWebPart listViewWP = (Microsoft.SharePoint.WebPartPages.ListViewWebPart)wp;
							{
								// ListName holds the list's ID as a GUID string. The list is
								// fetched from the parent web by that ID and its title is compared
								// with exact case.
								if (oParentSPWeb.Lists[new Guid(listViewWP.ListName)].Title == ParentListTitle)
								{
									blnBoolean = true;
								}
							}
						}
						else
						{
							blnBoolean = true;
						}

						if (blnBoolean)
						{
							// There is no break, so when several parts match, the last one in
							// collection order is returned.
							part = wp;
						}
					}
				}
			}

			mngr.Web.Dispose();
			mngr.Dispose();
			return part;
		}



		/// <summary>
		/// Returns the first visible part whose Title equals Title exactly and whose type equals
		/// WebPartType. When TitleOnly is false, the part's zone must also equal ZoneId, ignoring
		/// case. A null or empty Title skips every part, so the result is then null.
		/// </summary>
		public static System.Web.UI.WebControls.WebParts.WebPart FindExistingWebPartByTitle(this WebPartPageEntity WebPartPageEntity, string ZoneId, int ZoneIndex, string Title, Type WebPartType, string ParentListTitle, int FileLevel, bool TitleOnly, IEntityOperationHost OperationHost)
		{
			System.Web.UI.WebControls.WebParts.WebPart part = null;
			SPWeb oParentSPWeb = WebPartPageEntity.ParentWeb.GetSPWeb();
			SPFile wpFile = WebPartPageEntity.GetWebPartPageFile();
			SPLimitedWebPartManager mngr = wpFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);
			

			//////////////////////////////////////////////////////////////////////////////
			// Getting the web part
			foreach (System.Web.UI.WebControls.WebParts.WebPart wp in mngr.WebParts)
			{
				WebPartEntity wpr = new WebPartEntity();
				wpr.SetWebPart(WebPartPageEntity, wp, OperationHost);

				////////////////////////////////////////////////
				// Check for visibility of the WP
				if (!wp.Visible)
				{
					continue;
				}

				if (string.IsNullOrEmpty(Title))
				{
					continue;
				}

				////////////////////////////////////////////////
				//  Check for Title
				if (!wp.Title.Equals(Title))
				{
					continue;
				}

				
				////////////////////////////////////////////////
				//  Check for Type
				if (wp.GetType() != WebPartType)
				{
					continue;
				}


				if (TitleOnly)
				{
					part = wp;
					break;
				}
				else
				{
					
					string sZone = string.Empty;
					
					try
					{
						sZone = WebPartPageEntity.GetWebPartZone(wpr);
					}
					catch { }

					// Only the zone name is checked here, not ZoneIndex.
					if (sZone != null && sZone.ToUpper().Equals(ZoneId.ToUpper()))
					{
						part = wp;
						break;
					}
				}
				
				
			}
				
			mngr.Web.Dispose();
			mngr.Dispose();
			return part;
		}




		/// <summary>
		/// Each part gives two candidate GUIDs. One comes from convertToSPGuid on the entity, which
		/// is the storage key for SharePoint WebParts and otherwise the GUID parsed from the ID.
		/// The other is parsed from the control ID itself. If either equals WebPartID, that part is
		/// returned; if none does, the result is null.
		/// </summary>
		public static System.Web.UI.WebControls.WebParts.WebPart FindExistingWebPart(this WebPartPageEntity WebPartPageEntity, Guid WebPartID, IEntityOperationHost OperationHost)
		{
			System.Web.UI.WebControls.WebParts.WebPart part = null;
			SPFile wpFile = WebPartPageEntity.GetWebPartPageFile();

			SPLimitedWebPartManager mngr = wpFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);

			//////////////////////////////////////////////////////////////////////////////
			// Getting the web part
			foreach (System.Web.UI.WebControls.WebParts.WebPart wp in mngr.WebParts)
			{
				WebPartEntity wpr = new WebPartEntity();
				wpr.SetWebPart(WebPartPageEntity, wp, OperationHost);

				Guid spId = convertToSPGuid(wpr);
				Guid spWPId = convertToSPGuid(wp.ID);

				// Both sides are compared through Guid.ToString, which has one fixed format, so
				// this is the same as comparing the GUIDs directly.
				if(spId.ToString().Equals(WebPartID.ToString()) || spWPId.ToString().Equals(WebPartID.ToString()))
				{
					part = wp;
					break;
				}
			}		
			
			mngr.Web.Dispose();
			mngr.Dispose();
			return part;
		}
		/// <summary>
		/// Finds a part in stages. It runs the title-and-zone search first, then the title-only
		/// search, then the zone-and-index search. If all of these fail, a combined scan prefers a
		/// title and type match and otherwise keeps the first zone match. Any exception makes the
		/// result null. Earlier results that are not returned are disposed, together with this
		/// method's manager and its Web.
		/// </summary>
		public static System.Web.UI.WebControls.WebParts.WebPart FindExistingWebPart(this WebPartPageEntity WebPartPageEntity, string ZoneId, int ZoneIndex, string Title, Type WebPartType, string ParentListTitle, int FileLevel, IEntityOperationHost OperationHost)
		{
			System.Web.UI.WebControls.WebParts.WebPart part = null;
			System.Web.UI.WebControls.WebParts.WebPart titleOnlypart = null;
			System.Web.UI.WebControls.WebParts.WebPart titleZonePart = null;
            System.Web.UI.WebControls.WebParts.WebPart zonePart = null;



			SPWeb oParentSPWeb = WebPartPageEntity.ParentWeb.GetSPWeb();
			SPFile wpFile =WebPartPageEntity.GetWebPartPageFile();

            SPLimitedWebPartManager mngr = wpFile.GetLimitedWebPartManager((PersonalizationScope)WebPartPageEntity.WebPartScope);

			try
			{
                titleOnlypart= FindExistingWebPartByTitle(WebPartPageEntity, ZoneId, ZoneIndex, Title, WebPartType, ParentListTitle, FileLevel, false, OperationHost);
				if (titleOnlypart != null)
				{
					part = titleOnlypart;
				}
				else
				{

                    titleZonePart = FindExistingWebPartByTitle(WebPartPageEntity, ZoneId, ZoneIndex, Title, WebPartType, ParentListTitle, FileLevel, true, OperationHost);

                    if (titleZonePart != null)
                    {
                        part = titleZonePart;
                    }

                    else
                    {
                        zonePart = FindExistingWebPartByZone(WebPartPageEntity, ZoneId, ZoneIndex, Title, WebPartType, ParentListTitle, FileLevel, OperationHost);
					    if (zonePart != null)
					    {
						    part = zonePart;
					    }
                    }

				}

                // The combined scan runs only when all three searches found nothing.
                if (part == null && zonePart == null)
                {
	            

					//////////////////////////////////////////////////////////////////////////////
					// Getting the web part
					foreach (System.Web.UI.WebControls.WebParts.WebPart wp in mngr.WebParts)
					{
						WebPartEntity wpr = new WebPartEntity();
						wpr.SetWebPart(WebPartPageEntity, wp, OperationHost);

						////////////////////////////////////////////////
						//  Check for Title
						if (Title != null && Title.Length > 0 && wp.Title == Title)
						{
							if (wp.GetType() == WebPartType)
							{
								part = wp;
								break;
							}
						}

                        string sZone = string.Empty;
                        try
                        {
                            sZone = WebPartPageEntity.GetWebPartZone(wpr);
                        }
                        catch{}

						// Unlike FindExistingWebPartByZone, this compares the zone with ==, so the
						// case must match exactly.
						if (sZone != null && sZone.Length > 0 && sZone == ZoneId && wp.ZoneIndex == ZoneIndex)
						{
							////////////////////////////////////////////////
							//  Check for Type
							if (wp.GetType() == WebPartType || WebPartType == null)
							{
								bool blnBoolean = false;

								//////////////////////////////////////////////////////////////////////
								// For ListViewWebParts, check parent list as well
								if (wp.GetType() == typeof(Microsoft.SharePoint.WebPartPages.ListViewWebPart) && ParentListTitle != null && ParentListTitle.Length > 0)
								{
									Microsoft.SharePoint.WebPartPages.ListViewWebPart listViewWP = (Microsoft.SharePoint.WebPartPages.ListViewWebPart)wp;
									{
										if (oParentSPWeb.Lists[new Guid(listViewWP.ListName)].Title == ParentListTitle)
										{
											blnBoolean = true;
										}
									}
								}
								else
								{
									blnBoolean = true;
								}

								if (blnBoolean)
								{
									zonePart = wp;
								}
							}
						}

				        //////////////////////////////////////////////////////////////////
				        // fallback
				        if (part == null)
				        {
					        // Once part holds a zone match, later zone matches no longer replace
					        // it, although a later title and type match still overrides it through
					        // the break above.
					        part = zonePart;
				        }
					}
                }
			}
			catch
			{
                // Any failure in the searches or the scan, such as a null ZoneId, makes the whole
                // lookup return null.
                part = null;
			}
			finally
			{
				// Disposes the results of earlier stages that are not being returned, so only the
				// part handed back to the caller stays in use.
				if (titleOnlypart != null && titleOnlypart != part)
				{
					titleOnlypart.Dispose();
				}

                if (titleZonePart != null && titleZonePart != part)
                {
                    titleZonePart.Dispose();
                }

                if (zonePart != null && zonePart != part)
                {
                    zonePart.Dispose();
                }

				mngr.Web.Dispose();
				mngr.Dispose();

			}
			
			return part;
		}

		


        /// <summary>
        /// Returns the wrapped platform object as a WebPart. It returns null when nothing is set
        /// and throws InvalidCastException when the object is of another type.
        /// </summary>
        public static System.Web.UI.WebControls.WebParts.WebPart GetWebPart(this WebPartEntity WebPartEntity)
		{
			System.Web.UI.WebControls.WebParts.WebPart oDSPart = null;
			if (WebPartEntity.PlatformEntity != null)
			{
				if (WebPartEntity.PlatformEntity is System.Web.UI.WebControls.WebParts.WebPart)
				{
					oDSPart = (System.Web.UI.WebControls.WebParts.WebPart)WebPartEntity.PlatformEntity;
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			return oDSPart;
		}
		/// <summary>
		/// Stores the part even when it is null. Only a non-null part sets the parent page and
		/// loads the name and Id, and the parent must be set first because loadWebPart reads it.
		/// </summary>
		public static void SetWebPart(this WebPartEntity WebPartEntity, WebPartPageEntity ParentWebPartPage, System.Web.UI.WebControls.WebParts.WebPart WebPart, IEntityOperationHost OperationHost)
		{
			WebPartEntity.PlatformEntity = WebPart;
			if (WebPart != null)
			{
				WebPartEntity.ParentEntity = ParentWebPartPage;
				loadWebPart(WebPartEntity, WebPart, OperationHost);
			}
		}

		private static void loadWebPart(WebPartEntity WebPartEntity, System.Web.UI.WebControls.WebParts.WebPart WebPart, IEntityOperationHost OperationHost)
		{
			WebPartEntity.EntityName = WebPart.Title;

			var oWeb = ((WebPartPageEntity)WebPartEntity.ParentEntity).ParentWeb;

			////////////////////////////////////////////////////////////////////////////////
			// Remap Name
			try
			{
				// Passes the title through the host's name remapping; if remapping throws, the raw
				// title is kept.
				WebPartEntity.EntityName = OperationHost.GetRemappedEntityName(WebPartEntity.EntityName);
			}
			catch { }
			
			try
			{
				if (WebPart.ID != null)
				{
					string Id = WebPart.ID.ToString();

					// For example, an ID such as "g_1a2b3c4d_0000_..." becomes
					// "1a2b3c4d-0000-...". An ID that doesn't parse throws FormatException, which
					// is caught and leaves Id unset.
					Id = Id.Replace("g_", "");
					Id = Id.Replace("_", "-");

					WebPartEntity.Id = new Guid(Id);

					// When the parsed ID is Guid.Empty, the Id falls back to convertToSPGuid,
					// which reads the storage key for SharePoint WebParts.
					if (WebPartEntity.Id == Guid.Empty)
					{
						WebPartEntity.Id = convertToSPGuid(WebPartEntity);
					}
				}
			}
			catch (FormatException)
			{				
			}
		}

		/// <summary>
		/// Starts from the GUID parsed from the control ID and replaces it with StorageKey when the
		/// part is a SharePoint WebPart. For other types the cast throws and the parsed value is
		/// kept.
		/// </summary>
		private static Guid convertToSPGuid(WebPartEntity WebPartEntity)
		{
			System.Web.UI.WebControls.WebParts.WebPart wp = WebPartEntity.GetWebPart();
			Guid wpId = Guid.Empty;

			wpId = convertToSPGuid(wp.ID.ToString());

			try
			{
				wpId = ((Microsoft.SharePoint.WebPartPages.WebPart)wp).StorageKey;
			}
			catch { }

			return wpId;
		}


		/// <summary>
		/// Removes every "g_" and turns the remaining underscores into hyphens before parsing; any
		/// string that doesn't parse gives Guid.Empty.
		/// </summary>
		private static Guid convertToSPGuid(string Id)
		{
			Guid spId = Guid.Empty;

			string sGuid = Id.ToString();
			sGuid = sGuid.Replace("g_", "");
			sGuid = sGuid.Replace("_", "-"); 

			try
			{
				spId = new Guid(sGuid);
			}
			catch { }

			return spId;
		}


		/// <summary>
		/// Works like GetWebPart but for a web part connection collection.
		/// </summary>
		public static SPWebPartConnectionCollection GetWebPartConnectionCollection(this WebPartConnectionsEntity WebPartConnectionsEntity)
		{
			SPWebPartConnectionCollection spWPConnectionCollection = null;
			if (WebPartConnectionsEntity.PlatformEntity != null)
			{
				if (WebPartConnectionsEntity.PlatformEntity is SPWebPartConnectionCollection)
				{
					spWPConnectionCollection = (SPWebPartConnectionCollection)WebPartConnectionsEntity.PlatformEntity;
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			return spWPConnectionCollection;
		}


		/// <summary>
		/// Stores the collection even when it is null, and links the parent page only when the
		/// collection is non-null.
		/// </summary>
		public static void SetWebPartConnectionCollection(this WebPartConnectionsEntity WebPartConnectionsEntity, WebPartPageEntity ParentWebPartPageEntity, SPWebPartConnectionCollection WebPartConnectionCollection)
		{
			WebPartConnectionsEntity.PlatformEntity = WebPartConnectionCollection;
			if (WebPartConnectionCollection != null)
			{
				WebPartConnectionsEntity.ParentEntity = ParentWebPartPageEntity;
			}
		}


		/// <summary>
		/// Works like GetWebPart but for a single web part connection.
		/// </summary>
		public static SPWebPartConnection GetWebPartConnection(this WebPartConnectionEntity WebPartConnectionEntity)
		{
			SPWebPartConnection spWPConnection = null;
			if (WebPartConnectionEntity.PlatformEntity != null)
			{
				if (WebPartConnectionEntity.PlatformEntity is SPWebPartConnection)
				{
					spWPConnection = (SPWebPartConnection)WebPartConnectionEntity.PlatformEntity;
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			return spWPConnection;
		}


		public static void SetWebPartConnection(this WebPartConnectionEntity WebPartConnectionEntity, WebPartConnectionsEntity ParentWebPartConnectionsEntity, SPWebPartConnection WebPartConnection)
		{
			WebPartConnectionEntity.PlatformEntity = WebPartConnection;
			if (WebPartConnection != null)
			{
				WebPartConnectionEntity.ParentEntity = ParentWebPartConnectionsEntity;
			}
		}

		/// <summary>
		/// Works like GetWebPart but for an SPFile.
		/// </summary>
		public static SPFile GetSPFile(this FileEntity FileEntity)
		{
			SPFile spFile = null;
			if (FileEntity.PlatformEntity != null)
			{
				if (FileEntity.PlatformEntity is SPFile)
				{
					spFile = (SPFile)FileEntity.PlatformEntity;
				}
				else
				{
					throw new InvalidCastException();
				}
			}
			return spFile;
		}

		/// <summary>
		/// Takes the file from the page entity rather than from a parameter. Only a non-null file
		/// links the parent and loads the file's properties.
		/// </summary>
		public static void SetSPFile(this FileEntity FileEntity, WebPartPageEntity ParentWebPartPageEntity)
		{
			SPFile spWebPartPageFile = ParentWebPartPageEntity.GetWebPartPageFile();

			FileEntity.PlatformEntity = spWebPartPageFile;
			if (spWebPartPageFile != null)
			{
				FileEntity.ParentEntity = ParentWebPartPageEntity;
				loadFileProperties(FileEntity);
			}
		}

		/// <summary>
		/// Fills the author, editor and checkout user entities, the check-in comment, the level,
		/// the created and modified times, and the moderation data. An SPException while reading a
		/// user leaves that user null, but its entity is still created with empty fields.
		/// </summary>
		private static void loadFileProperties(FileEntity FileEntity)
		{
			SPFile spFile = FileEntity.GetSPFile();
			ReplicatorUserEntity re;

			SPUser spAuthor = null;
			SPUser spEditor = null;
			SPUser spCheckOutUser = null;

			try
			{
				spAuthor = spFile.Author;
			}
			catch (SPException)
			{
			}

			try
			{
				spEditor = spFile.ModifiedBy;
			}
			catch (SPException)
			{
			}

			try
			{
				spCheckOutUser = spFile.CheckedOutBy;
			}
			catch (SPException)
			{
			}

			// A new entity is created for each role, so the author, editor and checkout user never
			// share one object.
			re = new ReplicatorUserEntity();
			if (spAuthor != null)
			{
				re.DisplayName = spAuthor.Name;
                re.EntityName = spAuthor.LoginName;
				re.EmailAddress = spAuthor.Email;
			}
			FileEntity.AuthorEntity = re;

			re = new ReplicatorUserEntity();
			if (spEditor != null)
			{
				re.DisplayName = spEditor.Name;
                re.EntityName = spEditor.LoginName;
				re.EmailAddress = spEditor.Email;
			}
			FileEntity.EditorEntity = re;


			try
			{
				re = new ReplicatorUserEntity();
				if (spCheckOutUser != null)
				{
					re.DisplayName = spCheckOutUser.Name;
                    re.EntityName = spCheckOutUser.LoginName;
					re.EmailAddress = spCheckOutUser.Email;
				}
				FileEntity.CheckOutUser = re;
			}
			catch
			{

			}

			try
			{
				FileEntity.CheckInComment = spFile.CheckInComment;
			}
			catch
			{

			}

			// The level is stored as its integer enum value; this is the one read here with no
			// guard.
			FileEntity.FileLevel = (int)spFile.Level;


			SPListItem spFileItem = null;
			try
			{
				spFileItem = spFile.Item;
			}
			catch (SPException)
			{
			}

			if (spFileItem != null)
			{
				try
				{
					// Both times are read from Versions[0]; if either read fails, both are set to
					// the current UTC time.
					FileEntity.Created = (DateTime)spFileItem.Versions[0]["Created"];
					FileEntity.Modified = (DateTime)spFileItem.Versions[0]["Modified"];
				}
				catch
				{
					FileEntity.Created = DateTime.UtcNow;
					FileEntity.Modified = DateTime.UtcNow;
				}

				try
				{
					FileEntity.ModerationComment = spFileItem.ModerationInformation.Comment;
				}
				catch
				{

				}


				try
				{
					FileEntity.ModerationStatus = (short)spFileItem.ModerationInformation.Status;
				}
				catch
				{

				}

			}

		}


		/// <summary>
		/// Copies the source web's navigation state into TargetNavigationEntity. This covers the
		/// shared-navigation flag, the source URLs, and the node tree under the node whose ID the
		/// source entity gives. It also covers the tree view, quick launch and ribbon flags, the
		/// publishing settings, the publishing page listing and, when MergeLists is set, the source
		/// lists filled to ID level.
		/// </summary>
		public static void LoadSiteNavigationEntity(this SiteNavigationEntity TargetNavigationEntity, SiteNavigationEntity SourceSiteNavigationEntity, ReplicatorWebEntity Web, IEntityOperationHost OperationsHost)
		{


			SPNavigationNode wrSPNavigationNodeRoot = null;
			ReplicatorWebEntity pweRoot = Web;



			try
			{
				TargetNavigationEntity.UseSharedNavigation = pweRoot.GetSPWeb().Navigation.UseShared;
			}
			catch { }

			//load the source server URLs for processing
			TargetNavigationEntity.SourceServerSiteUrl = pweRoot.GetSPWeb().Url;
			TargetNavigationEntity.SourceServerSiteRelativeUrl = pweRoot.GetSPWeb().ServerRelativeUrl;


			// When shared navigation is on and the source item's name equals the title of the top
			// bar's parent, the entity is the inherited global navigation, so no node tree is
			// copied.
			if ((pweRoot.GetSPWeb().Navigation.UseShared) && (pweRoot.GetSPWeb().Navigation.TopNavigationBar != null) && (pweRoot.GetSPWeb().Navigation.TopNavigationBar.Parent != null) && (SourceSiteNavigationEntity.ItemName == pweRoot.GetSPWeb().Navigation.TopNavigationBar.Parent.Title))
			{
				TargetNavigationEntity.NavNode = null;//Global Nav, leave null.
			}
			else
			{
				TargetNavigationEntity.Eid = SourceSiteNavigationEntity.ItemID;

				// An ItemID of zero or less loads no node tree and leaves NavNode as it was.
				if (TargetNavigationEntity.Eid > 0)
				{
					wrSPNavigationNodeRoot = pweRoot.GetSPWeb().Navigation.GetNodeById(TargetNavigationEntity.Eid);

					TargetNavigationEntity.NavNodeRootTitle = wrSPNavigationNodeRoot.Title;

					//updaterollup last modified data
					DateTime dtMod = DateTime.MinValue;
					// Walks the tree to find the latest change date, starting from MinValue so
					// that any real date is later.
					FindMostRecentNodeChangeDate(wrSPNavigationNodeRoot, ref dtMod);
					TargetNavigationEntity.ModifiedDate = dtMod;


					TargetNavigationEntity.NavNodeTitle = wrSPNavigationNodeRoot.Title;
					TargetNavigationEntity.NavNode = new NavigationNodeEntity();
					LoadNavigationNodeEntity(TargetNavigationEntity.NavNode, pweRoot, wrSPNavigationNodeRoot, OperationsHost);
				}
			}



			TargetNavigationEntity.TreeViewEnabled = pweRoot.GetSPWeb().TreeViewEnabled;
			TargetNavigationEntity.QuickLaunchEnabled = pweRoot.GetSPWeb().QuickLaunchEnabled;
			try
			{
				// Convert.ToBoolean turns a missing property into false; a value that is not a
				// boolean string throws and leaves ShowRibbon as it was.
				TargetNavigationEntity.ShowRibbon = Convert.ToBoolean(pweRoot.GetSPWeb().AllProperties["__DisplayShowHideRibbonActionId"]);
			}
			catch { }

			try
			{
				Lorvevex.PresentationPublisher.PublishingHelper.GetHelper().GetPublishingProperties(pweRoot, TargetNavigationEntity);
				// This flag records whether the publishing properties were read, and
				// UpdateNavigation writes them back only when it is true.
				TargetNavigationEntity.SetPublishingNavigationSettings = true;
			}
			catch
			{
				TargetNavigationEntity.SetPublishingNavigationSettings = false;
			}



            //Load all published sites, and the following to the site nav object
			try
			{
                TargetNavigationEntity.PageList = new Hashtable();
                // This replaces the empty table created just above. If GetPageNavListing throws,
                // PageList stays an empty table instead of becoming null.
                TargetNavigationEntity.PageList = GetPageNavListing(pweRoot.GetSPWeb());

                //copy lists for force display
                if (TargetNavigationEntity.MergeLists)
                {
                    TargetNavigationEntity.SrcLists = new List<ReplicatorListEntity>();
                    foreach (ReplicatorListEntity oSrcList in pweRoot.Lists)
                    {
                        try
                        {
                            ListOperations oListOperations = new ListOperations();
                            oListOperations.OperationHost = OperationsHost;
                
                            // Each list is filled to ID level with no content, and a list that
                            // fails to fill is left out of SrcLists.
                            oListOperations.FillEntity(oSrcList, Brabefen.Entities.EntityFillLevel.Ids, Brabefen.Entities.ContentEntityFillLevel.None, string.Empty);
                            TargetNavigationEntity.SrcLists.Add(oSrcList);
                        }
                        catch
                        {
                        }
                    }
                }

			}
			catch
			{

			}

		}


        /// <summary>
        /// Returns false only when SourceData has a second semicolon-separated field that, once its
        /// slashes are normalised, is not a suffix of ServerRelativeUrl; every other case returns
        /// true. For example, SourceData "x;sites/a" with the URL "/sites/a/" becomes "/sites/a/",
        /// which matches, so the result is true.
        /// </summary>
        public static bool ProcessNavigationEvent(this SiteNavigationEntity SiteNavigationEntity, string ServerRelativeUrl)
		{
            //checks the url on the source server, if it does not match, then it will fail
            bool bFlag = true;
            string snavData = SiteNavigationEntity.SourceData;
            string snavURL = string.Empty;

            if (!string.IsNullOrEmpty(snavData))
                {
                    if (snavData.Contains(";"))
                    {
                        string[] values = snavData.Split(';');
                        if (values.Length > 1)
                        {
                            snavURL = values[1];
                            if (!string.IsNullOrEmpty(snavURL))
                            {

                                if (!snavURL.StartsWith("/") && ServerRelativeUrl.StartsWith("/") && !snavURL.StartsWith("HTTP", System.StringComparison.InvariantCultureIgnoreCase))
                                {
                                    snavURL = "/" + snavURL;
                                }

                                if (ServerRelativeUrl.EndsWith("/") && !snavURL.EndsWith("/"))
                                {
                                    snavURL = snavURL + "/";
                                }

                                if (!ServerRelativeUrl.EndsWith(snavURL))
                                {
                                    bFlag = false;
                                }
                            }
                        }
                    }
			}
            return bFlag;
		}

		/// <summary>
		/// Writes the captured settings to the target web: the ribbon property, shared navigation,
		/// quick launch, tree view and, if they were captured, the publishing navigation settings.
		/// When a NavNode and a positive Eid exist, it also clones the node tree. It then saves the
		/// web, refreshes the entity and asks the publishing helper to show the page nodes. Returns
		/// the cloned top node, or null.
		/// </summary>
		public static SPNavigationNode UpdateNavigation(this SiteNavigationEntity NewSiteNavigationEntity, IConnection Connection, ReplicatorWebEntity Web)
		{

			try
			{
				Web.GetSPWeb().AllProperties["__DisplayShowHideRibbonActionId"] = NewSiteNavigationEntity.ShowRibbon.ToString();
			}
			catch { }



			try
			{
				Web.GetSPWeb().Navigation.UseShared = NewSiteNavigationEntity.UseSharedNavigation;
			}
			catch { }
			// Assigns a flag only when it differs from the target web's current value.
			if (Web.GetSPWeb().QuickLaunchEnabled != NewSiteNavigationEntity.QuickLaunchEnabled)
			{
				Web.GetSPWeb().QuickLaunchEnabled = NewSiteNavigationEntity.QuickLaunchEnabled;
			}
			if (Web.GetSPWeb().TreeViewEnabled != NewSiteNavigationEntity.TreeViewEnabled)
			{
				Web.GetSPWeb().TreeViewEnabled = NewSiteNavigationEntity.TreeViewEnabled;
			}




			try
			{
				if (NewSiteNavigationEntity.SetPublishingNavigationSettings)
				{
					Version spVersion = WSSVersionHelper.SharePointVersionNumber;
					setNavigationProperties(Web, NewSiteNavigationEntity, spVersion);
				}
			}
			catch { }



			SPNavigationNode spNavigationTopLevelNode = null;


			if ((NewSiteNavigationEntity.NavNode != null) && (NewSiteNavigationEntity.Eid > 0))
			{
				spNavigationTopLevelNode = CloneNodeTree(NewSiteNavigationEntity.NavNode, Connection, Web, NewSiteNavigationEntity.SourceServerSiteRelativeUrl, NewSiteNavigationEntity.SourceServerSiteUrl, NewSiteNavigationEntity.validateListURLs);
			}


			// Update saves the property and flag changes made above, and the entity is then
			// refreshed before the publishing step.
			Web.GetSPWeb().Update();


			Web.Refresh();

            try
            {
                // Its return value is ignored, so it affects the flow only by throwing, which
                // skips ShowRequiredNodes.
                Lorvevex.PresentationPublisher.PublishingHelper.IsPublishingAvailable();
                Lorvevex.PresentationPublisher.PublishingHelper.ShowRequiredNodes(NewSiteNavigationEntity.PageList, Web.GetSPWeb(), NewSiteNavigationEntity.SourceServerSiteRelativeUrl);
            }
            catch
            {
            }

			return spNavigationTopLevelNode;
		}


		/// <summary>
		/// Returns true when the publishing helper is available and some child of the given top
		/// node, read again by ID from the web, is a plain authored link whose URL contains
		/// "/Pages/". A child whose NodeType property can't be read is skipped.
		/// </summary>
		public static bool CheckNavigationNodes(this SiteNavigationEntity TargetSiteNavigationEntity, ReplicatorWebEntity Web, SPNavigationNode SpNavigationTopLevelNode)
		{

			bool Phandler = false;
			bool bfound = false;
			try
			{
				// Only the absence of an exception counts here, because the return value is not
				// used.
				Lorvevex.PresentationPublisher.PublishingHelper.IsPublishingAvailable();
				Phandler = true;
			}
			catch
			{
				Phandler = false;
			}

			if (Phandler)
			{
				foreach (SPNavigationNode spn in Web.GetSPWeb().Navigation.GetNodeById(SpNavigationTopLevelNode.Id).Children)
				{
					try
					{
						if (spn.Properties["NodeType"].ToString() == "AuthoredLinkPlain")
						{
							if (spn.Url.Contains("/Pages/"))
								bfound = true;
						}
					}
					catch { }
				}
			}



			return bfound;

		}


		/// <summary>
		/// Sets MissingLists to the target lists that are on quick launch and whose dictionary key
		/// matches no source list title. For example, with source lists A and B and target lists A
		/// and C, where C is on quick launch, the result is C. A null SrcLists or any failure gives
		/// an empty list.
		/// </summary>
		public static void GetMissingLists(this SiteNavigationEntity NewSiteNavigationEntity, ReplicatorWebEntity Web, IEntityOperationHost OperationsHost)
		{
			List<ReplicatorListEntity> oMissingLists = new List<ReplicatorListEntity>();

			try
			{
				if (NewSiteNavigationEntity.SrcLists != null)
				{
					Dictionary<string, ReplicatorListEntity> destLists = loadDestLists(Web, OperationsHost);
					foreach (ReplicatorListEntity oItem in NewSiteNavigationEntity.SrcLists)
					{
						// Remove ignores titles that are not present, so lists that exist only in
						// the source have no effect.
						destLists.Remove(oItem.Title);
					}

					foreach (KeyValuePair<string, ReplicatorListEntity> kPair in destLists)
					{
						if (kPair.Value.OnQuickLaunch)
						{
							oMissingLists.Add(kPair.Value);
						}
					}
					
				}
			}
			catch
			{
				
			}

			NewSiteNavigationEntity.MissingLists = oMissingLists;
		}


        /// <summary>
        /// Builds a table, keyed by URL, of navigation data for the items in the publishing pages
        /// list, when the web has one, and for each direct subweb. Only entries flagged IsPubSite
        /// with a non-empty URL are kept. Hashtable.Add throws on a repeated URL, and that stops
        /// the whole listing.
        /// </summary>
        public static Hashtable GetPageNavListing(SPWeb spWeb)
        {
            Hashtable pubTable = new Hashtable();
            SPList pPages = Lorvevex.PresentationPublisher.PublishingHelper.GetPagesList(spWeb);
            //We are not dealing with "Publishing" sites,
            //don't do anything presentation publisher
            if (pPages != null)
            {
                foreach (SPListItem pItem in ((SPDocumentLibrary)pPages).Items)
                {
                    SiteNavigationDataEntity sdataEntity = new SiteNavigationDataEntity();
                    LoadSiteNavigationDataEntity(sdataEntity, pItem);
                    if (sdataEntity.IsPubSite && (sdataEntity.URL != null) && (sdataEntity.URL.Length > 0))
                        pubTable.Add(sdataEntity.URL, sdataEntity);
                }
            }

            foreach (SPWeb tPage in spWeb.Webs)
            {
                SiteNavigationDataEntity sdataEntity = new SiteNavigationDataEntity();
                LoadSiteNavigationDataEntity(sdataEntity, tPage);
                if (sdataEntity.IsPubSite && (sdataEntity.URL != null) && (sdataEntity.URL.Length > 0))
                    pubTable.Add(sdataEntity.URL, sdataEntity);

                sdataEntity = null;
                if (tPage != null)
            {
                    // Each subweb taken from Webs is disposed once its data has been read.
                    tPage.Dispose();
                }
            }

            return pubTable;
        }
	}
}
