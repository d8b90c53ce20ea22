/*
 * Carries a list rollup grid view web part's site URL from a source web to a target web.
 * PersistPartProperties wraps a non-empty SiteURL in a URL entity bound to the source web and
 * stores it under "ppSiteUrl". ApplyWebPartProperties re-binds that entity to the target web and
 * writes its ContextUrl back to the part's SiteURL.
 */
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using Bamboo.WebParts;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
	class BambooListRollupGridViewWebPartHandler : IWebPartHandler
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
			try
			{
				// The web part is cast here. Unlike the other handlers, errors are
				// rethrown to the caller.
				LRGridViewWebPart wp = (LRGridViewWebPart)WebPart;
				{
					string siteUrl = wp.SiteURL;

					// An empty SiteURL stores nothing, so apply leaves the target part's SiteURL
					// as it arrived.
					if (!string.IsNullOrEmpty(siteUrl))
					{
						SPUrlEntity lrSitesUrl = new SPUrlEntity();
						lrSitesUrl.SetContext(Web, siteUrl);
						// Add throws if the key is already present, and that error reaches the
						// caller through the rethrow.
						CustomWebPartPropertyBag.Add("ppSiteUrl", lrSitesUrl);
					}
				}
			}
			catch
			{
				throw;
			}
		} // End method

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
				LRGridViewWebPart wp = (LRGridViewWebPart)WebPart;
				{
					// The saved URL entity is re-based on the target web before its target URL is read.
					if (CustomWebPartPropertyBag.ContainsKey("ppSiteUrl"))
					{
						SPUrlEntity lrSitesUrl = (SPUrlEntity)CustomWebPartPropertyBag["ppSiteUrl"];
						lrSitesUrl.SetContext(Web);
						wp.SiteURL = lrSitesUrl.ContextUrl;
					}
				}
			}
			catch
			{
				throw;
			}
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
