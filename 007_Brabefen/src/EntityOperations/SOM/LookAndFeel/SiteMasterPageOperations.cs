using System;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	/// <summary>
	/// Copies the master pages and the alternate CSS of a web. The URLs travel relative to the web
	/// that holds the file (this web, its parent or the root web), so they point at the same file
	/// in the target's own webs.
	/// </summary>
	public class SiteMasterPageOperations : SiteSettingsOperations
	{
		private const string CATALOGS_FOLDER = "_catalogs";

		public SiteMasterPageOperations() { }

		public SiteMasterPageOperations(IEntityOperationHost OperationHost) : base(OperationHost)
		{
		}

		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			IEntity entity = ParentEntity;

			if (ParentEntity is ISiteEntity)
				entity = ((ISiteEntity)ParentEntity).RootWeb;

			return entity;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			new WebOperations(OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
		}

		/// <summary>
		/// Sets the inheritance flags and the master page, custom master page and alternate CSS
		/// URLs of the target web from the source web's settings, then saves the web once.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)NewEntity;
			ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;
			SiteMasterPageEntity masterPage = source.SiteMasterPage;

			if (masterPage == null)
				return target;

			target.Refresh();
			SPWeb web = target.GetSPWeb();

			web.AllProperties["__InheritsMasterUrl"] = masterPage.InheritsMasterUrl.ToString();
			web.AllProperties["__InheritsCustomMasterUrl"] = masterPage.InheritsCustomMasterUrl.ToString();
			web.AllProperties["__InheritsAlternateCssUrl"] = masterPage.InheritsAlternateCssUrl.ToString();

			if (!string.IsNullOrEmpty(masterPage.MasterUrl))
				web.MasterUrl = resolveURL(web, masterPage.MasterUrl, masterPage.UsesCurrentWeb, masterPage.UsesParentWeb, masterPage.UsesRootWeb);
			if (!string.IsNullOrEmpty(masterPage.CustomMasterUrl))
				web.CustomMasterUrl = resolveURL(web, masterPage.CustomMasterUrl, masterPage.CustomUsesCurrentWeb, masterPage.CustomUsesParentWeb, masterPage.CustomUsesRootWeb);
			web.AlternateCssUrl = string.IsNullOrEmpty(masterPage.AlternateCssUrl) ? string.Empty :
				resolveURL(web, masterPage.AlternateCssUrl, masterPage.AlternateCssUrlUsesCurrentWeb, masterPage.AlternateCssUrlUsesParentWeb, masterPage.AlternateCssUrlUsesRootWeb);

			web.Update();
			return target;
		}

		/// <summary>
		/// Tells which web holds the file at URL: this web, its parent or the site's root web, in
		/// that order, each true only when the ones before are false. A master page is looked for
		/// in the web's _catalogs folder (CatalogPath for this web), a CSS file anywhere in the web.
		/// </summary>
		public bool[] checkURLPosition(ReplicatorWebEntity Web, string URL, string CatalogPath, bool IsCss)
		{
			bool[] results = new bool[3];
			if (string.IsNullOrEmpty(URL))
				return results;

			SPWeb web = Web.GetSPWeb();
			results[0] = startsWith(URL, CatalogPath);
			if (!results[0] && !web.IsRootWeb && web.ParentWeb != null)
				results[1] = startsWith(URL, filePath(web.ParentWeb.ServerRelativeUrl, IsCss));
			if (!results[0] && !results[1])
				results[2] = startsWith(URL, filePath(web.Site.RootWeb.ServerRelativeUrl, IsCss));
			return results;
		}

		/// <summary>
		/// The URL relative to the web that holds the file: a master page from its _catalogs folder
		/// on ("_catalogs/masterpage/custom.master"), a CSS file from the site's URL on. A URL that
		/// does not match is returned as it is.
		/// </summary>
		public string cleanURL(string SiteUrl, string URL, bool IsCss)
		{
			if (string.IsNullOrEmpty(URL))
				return URL;

			if (!IsCss)
			{
				int catalogs = URL.IndexOf("/" + CATALOGS_FOLDER + "/", StringComparison.OrdinalIgnoreCase);
				return catalogs > -1 ? URL.Substring(catalogs + 1) : URL;
			}

			if (!string.IsNullOrEmpty(SiteUrl) && startsWith(URL, SiteUrl.TrimEnd('/') + "/"))
				return URL.Substring(SiteUrl.TrimEnd('/').Length + 1);
			return URL;
		}

		/// <summary>
		/// Puts a URL made relative by cleanURL back onto the target web that holds the file; with
		/// no holding web the URL is used as it is.
		/// </summary>
		private string resolveURL(SPWeb Web, string URL, bool UsesCurrentWeb, bool UsesParentWeb, bool UsesRootWeb)
		{
			string webUrl = null;
			if (UsesCurrentWeb)
				webUrl = Web.ServerRelativeUrl;
			else if (UsesParentWeb && Web.ParentWeb != null)
				webUrl = Web.ParentWeb.ServerRelativeUrl;
			else if (UsesRootWeb)
				webUrl = Web.Site.RootWeb.ServerRelativeUrl;

			if (webUrl == null || URL.StartsWith("/") || URL.Contains("://"))
				return URL;
			return webUrl.TrimEnd('/') + "/" + URL;
		}

		private static string filePath(string WebUrl, bool IsCss)
		{
			string path = WebUrl.EndsWith("/") ? WebUrl : WebUrl + "/";
			return IsCss ? path : path + CATALOGS_FOLDER;
		}

		private static bool startsWith(string URL, string Path)
		{
			return !string.IsNullOrEmpty(Path) && URL.StartsWith(Path, StringComparison.OrdinalIgnoreCase);
		}
	}
}
