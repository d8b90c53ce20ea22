/*
 * Carries a poll voting web part's site URL and destination URL from a source web to a target web.
 * Persist wraps each non-empty URL in a URL entity bound to the source web and stores it under its
 * own bag key. Apply re-binds each saved entity to the target web and writes its ContextUrl back
 * to the matching property. Errors raised inside the try blocks are swallowed.
 */
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
	class BambooPollVotingWebPartHandler : IWebPartHandler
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
			// The cast sits outside the try, so a part of another type raises an exception to the
			// caller. Errors after this point are swallowed.
			Bamboo.WebParts.PollVoting wpPoll = (Bamboo.WebParts.PollVoting)WebPart;
			{
				string siteUrl = string.Empty;
				string destinationUrl = string.Empty;
				SPUrlEntity spSiteUrl = null;
				SPUrlEntity spDestUrl = null;

				try
				{
					siteUrl = wpPoll.SiteURL;
					destinationUrl = wpPoll.DestinationURL;

					if (!string.IsNullOrEmpty(siteUrl))
					{
						spSiteUrl = new Brabefen.Replicator.Entities.SPUrlEntity();
						spSiteUrl.SetContext(Web, siteUrl);
						CustomWebPartPropertyBag.Add("ppSiteUrl", spSiteUrl);
					}

					// This shares the try with the site URL, so an error on the site URL also
					// skips this entry.
					if (!string.IsNullOrEmpty(destinationUrl))
					{
						spDestUrl = new Brabefen.Replicator.Entities.SPUrlEntity();
						spDestUrl.SetContext(Web, destinationUrl);
						CustomWebPartPropertyBag.Add("ppDestinationURL", spDestUrl);
					}
				}
				catch{}
			}
		}

		public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, 
											Brabefen.Replicator.Entities.ReplicatorWebEntity Web, 
											IEntityOperationHost OperationHost, 
											Microsoft.SharePoint.SPFile spContainerFile, 
											Hashtable WebPartPropertyBag, 
											Hashtable CustomWebPartPropertyBag, 
											ref WebPart WebPart)
		{
			string ppSiteUrl = string.Empty;
			string ppDestinationUrl = string.Empty;

			try
			{
				Bamboo.WebParts.PollVoting wpPoll = (Bamboo.WebParts.PollVoting)WebPart;
				{
					if (CustomWebPartPropertyBag.ContainsKey("ppSiteUrl") && CustomWebPartPropertyBag["ppSiteUrl"] != null)
					{
						SPUrlEntity spSiteUrl = (SPUrlEntity)CustomWebPartPropertyBag["ppSiteUrl"];
						spSiteUrl.SetContext(Web);
						ppSiteUrl = spSiteUrl.ContextUrl;
					}

					if (CustomWebPartPropertyBag.ContainsKey("ppDestinationURL") && CustomWebPartPropertyBag["ppDestinationURL"] != null)
					{
						SPUrlEntity spDestUrl = (SPUrlEntity)CustomWebPartPropertyBag["ppDestinationURL"];
						spDestUrl.SetContext(Web);
						ppDestinationUrl = spDestUrl.ContextUrl;
					}

					// Both properties are assigned even when their entry is missing or null. In
					// that case the property is set to an empty string rather than keeping its
					// current value.
					wpPoll.SiteURL = ppSiteUrl;
					wpPoll.DestinationURL = ppDestinationUrl;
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
