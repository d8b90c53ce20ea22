/*
 * Finds a web part on a page file by its control ID, and turns URLs that start with a site token
 * into real URLs.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using System.IO;
using System.Web.SessionState;
using Brabefen;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.KWizComHandlers {
	[Serializable]
	class KwizComComboListFilterHelper {
		public KwizComComboListFilterHelper() {}

		public static WebPart GetConnectedWebPart(SPFile spSrcFile, string WebPartId, IEntityOperationHost OperationHost)
		{
			WebPart wp = null;
			SPLimitedWebPartManager wpm = null;
			bool bDisposeContext=false;
			try
			{
				try
				{
					spSrcFile.ParentFolder.ParentWeb.AllowUnsafeUpdates =true;
					// When there is no current request, a temporary HttpContext bound to the
					// page's web is created here and cleared again in the finally block; any
					// failure while preparing it is ignored.
					if(HttpContext.Current == null) {
						bDisposeContext = true;
						HttpRequest req = new HttpRequest("", spSrcFile.ParentFolder.ParentWeb.Url,"");
						using (StringWriter sw = new StringWriter())
						{
							HttpContext.Current = new HttpContext(req, new HttpResponse(sw));
							HttpContext.Current.Items["HttpHandlerSPWeb"] = spSrcFile.ParentFolder.ParentWeb; 
						}
					}
				}
				catch{}

				wpm = spSrcFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
				SPLimitedWebPartCollection wpOnPage = wpm.WebParts;
				// The control ID is converted to a GUID before the search; an ID that cannot be
				// parsed becomes Guid.Empty.
				Guid gWebPartId = convertToSPGuid(WebPartId);

				WebPartPageEntity rDestinationFile = new WebPartPageEntity();
				rDestinationFile.SetWebPartPageFile(null, spSrcFile, WebPartPageEntity.PresentationType.Page);
				
				wp = rDestinationFile.FindExistingWebPart(gWebPartId, OperationHost);
			}
			finally
			{
				if(wpm != null)
				{
					wpm.Web.Dispose();
					wpm.Dispose();
				}
				
				if(HttpContext.Current != null & bDisposeContext) {
					HttpContext.Current = null;
				}
			}
			return wp;
		}

		/// <summary>
		/// Turns a web part control ID into a GUID by removing "g_" and changing the remaining
		/// underscores to hyphens, so g_11111111_2222_3333_4444_555555555555 becomes
		/// 11111111-2222-3333-4444-555555555555; if parsing fails, Guid.Empty is returned.
		/// </summary>
		static Guid convertToSPGuid(string Id)
		{
			Guid g = Guid.Empty;
			string sId = Id.ToString();
			sId = sId.Replace("g_","");
			sId = sId.Replace("_","-");
			try
			{
				g = new Guid(sId);
			}
			catch{}
			return g;
		}

		/// <summary>
		/// Replaces only the first token found, checked in the order current site, site collection,
		/// server, with the web URL, the site collection root URL or the default-zone response URL
		/// of the web application. For example, "[current site]/sub" becomes the web's URL followed
		/// by "/sub". TokenUsed is left unchanged when no token matches.
		/// </summary>
		public static string ResolveURL(ReplicatorWebEntity Web, string TokenizedURL, ref string TokenUsed)
		{
			string resolvedURL = TokenizedURL;
			if(TokenizedURL.Contains("[current site]"))
			{
				TokenUsed = "[current site]";
				resolvedURL = resolvedURL.Replace("[current site]", Web.Url);
			}
			else if(TokenizedURL.Contains("[site collection]"))
			{
				TokenUsed = "[site collection]";
				resolvedURL = resolvedURL.Replace("[site collection]", Web.GetSPWeb().Site.RootWeb.Url);
			}
			else if(TokenizedURL.Contains("[server]"))
			{
				TokenUsed = "[server]";
				string SPServer = Web.GetSPWeb().Site.WebApplication.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString();
				resolvedURL = resolvedURL.Replace("[server]", SPServer);
			}
			return resolvedURL;
		}
	}
}
