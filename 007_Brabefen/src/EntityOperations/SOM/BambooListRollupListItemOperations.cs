/*
 * Reads and rewrites the saved query of a list rollup item, held as XML in its QueryXML field.
 * FillEntity parses that XML into properties of the rollup entity: site, list, exclude and
 * load-exclude URLs, list titles, and the master list with its columns. On update, updateXMLQuery
 * starts from the source XMLQuery text. It resolves each stored URL, list and column against the
 * target web and writes the results back into the same XML nodes. UpdateEntity then saves that XML
 * into the target item. Both passes walk the nodes in the same order, so the properties filled in
 * FillEntity line up by position with the nodes that updateXMLQuery edits.
 */
using Brabefen;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using System;
using System.Collections;
using System.Xml;
namespace Brabefen.EntityOperations.SOM
{
  public class BambooListRollupListItemOperations : Brabefen.EntityOperations.SOM.ListItemOperations
  {
		public BambooListRollupListItemOperations()
		{
		}

    /// <summary>
    /// Runs the base fill first, then adds the rollup properties only when the fill level includes
    /// contents and QueryXML is not empty; otherwise the entity keeps just the base fields.
    /// </summary>
    public override void FillEntity(Brabefen.Entities.IEntity Entity, Brabefen.Entities.EntityFillLevel FillLevel, System.Enum EntityCustomFillLevelFlag, string AdditionalData)
    {
      base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
      if (!OperationBase.TestFillContents(FillLevel))
        return;

      Brabefen.Replicator.Entities.BambooListRollupListItemEntity rollupEntity = (Brabefen.Replicator.Entities.BambooListRollupListItemEntity) Entity;
      Brabefen.Replicator.Entities.ReplicatorWebEntity parentWeb = rollupEntity.ParentList.ParentWeb;
      // XMLQuery keeps the raw text, so updateXMLQuery can reparse the same document later and
      // edit it in place.
      string fieldValue = rollupEntity.GetFieldValue("QueryXML").ToString();
      if (string.IsNullOrEmpty(fieldValue))
        return;

      rollupEntity.XMLQuery = fieldValue;
      XmlDocument xmlDocument = new XmlDocument();
      // With no resolver, LoadXml does not fetch external DTDs or entities named in the stored
      // XML.
      xmlDocument.XmlResolver = null;
      xmlDocument.LoadXml(fieldValue);
      // DecodeName reverses the EncodeName that updateXMLQuery applies when writing the URL back.
      // A missing LRSite node or URL attribute yields an empty string here.
      string siteUrl = XmlConvert.DecodeName(this.getAttributeValue(xmlDocument, "./QueryXml/LRSite", "URL"));
      rollupEntity.UrlFieldLRSiteURL = new Brabefen.Replicator.Entities.SPUrlEntity()
      {
        ParentEntity = parentWeb
      };
      // The URL entity gets the source web as its parent here. updateXMLQuery later gives it the
      // target web and reads ContextUrl after UpdateUrl.
      rollupEntity.UrlFieldLRSiteURL.SetUrl(siteUrl);
      // ListNames holds one title per LRList node that has a Name, in node order; updateXMLQuery
      // skips the nodes without one in the same way.
      XmlNodeList listNodes = xmlDocument.SelectNodes("./QueryXml/LRSite/LREntity/LRList");
      if (listNodes != null && listNodes.Count > 0)
      {
        for (int i = 0; i < listNodes.Count; i++)
        {
          string listName = string.Empty;
          XmlNode node = listNodes[i];
          Brabefen.Replicator.Entities.ReplicatorListEntity listByListName = null;
          listName = XmlConvert.DecodeName(this.getAttributeValue(node, "Name"));
          if (!string.IsNullOrEmpty(listName))
            listByListName = this.getList(siteUrl, parentWeb, listName);
          if (listByListName != null)
          {
            if (rollupEntity.ListNames == null)
              rollupEntity.ListNames = new ArrayList();
            rollupEntity.ListNames.Add(listByListName.Title);
          }
        }
      }
      // Every ExcludeLists/LRList node adds one entry, even when its Site attribute is missing and
      // the URL is empty. updateXMLQuery relies on this when it indexes ExcludeListURLs by node
      // position.
      XmlNodeList excludeListNodes = xmlDocument.SelectNodes("./QueryXml/ExcludeLists/LRList");
      if (excludeListNodes != null && excludeListNodes.Count > 0)
      {
        for (int i = 0; i < excludeListNodes.Count; i++)
        {
          XmlNode xmlNode = excludeListNodes[i];
          string excludeSiteUrl = XmlConvert.DecodeName(this.getAttributeValue(xmlNode, "Site"));
          Brabefen.Replicator.Entities.SPUrlEntity spUrlEntity = new Brabefen.Replicator.Entities.SPUrlEntity()
          {
            ParentEntity = parentWeb
          };
          spUrlEntity.SetUrl(excludeSiteUrl);
          if (rollupEntity.ExcludeListURLs == null)
            rollupEntity.ExcludeListURLs = new ArrayList();
          rollupEntity.ExcludeListURLs.Add(spUrlEntity);
        }
      }
      // The master section is read only when Master has a URL. Its Name is stored as is, without
      // DecodeName, unlike the URLs.
      string masterUrl = XmlConvert.DecodeName(this.getAttributeValue(xmlDocument, "./QueryXml/Master", "URL"));
      if (!string.IsNullOrEmpty(masterUrl) & masterUrl.Length > 0)
      {
        Brabefen.Replicator.Entities.SPUrlEntity masterUrlEntity = new Brabefen.Replicator.Entities.SPUrlEntity()
        {
          ParentEntity = parentWeb
        };
        masterUrlEntity.SetUrl(masterUrl);
        rollupEntity.UrlFieldLMasterURL = masterUrlEntity;
        rollupEntity.MasterListName = this.getAttributeValue(xmlDocument, "./QueryXml/Master", "Name");
        if (!string.IsNullOrEmpty(rollupEntity.MasterListName))
        {
          Brabefen.Replicator.Entities.ReplicatorListEntity masterList = null;
          masterList = this.getList(masterUrl, parentWeb, rollupEntity.MasterListName);
          rollupEntity.MasterListName = masterList.Title;
          if (masterList != null)
          {
            // LRColumns is filled only for columns with an InternalName; updateXMLQuery skips the
            // column nodes without one in the same way.
            XmlNodeList columnNodes = xmlDocument.SelectNodes("./QueryXml/Master/LRColumns/LRColumn");
            if (columnNodes != null && columnNodes.Count > 0)
            {
              for (int i = 0; i < columnNodes.Count; i++)
              {
                string internalName = this.getAttributeValue(columnNodes[i], "InternalName");
                if (!string.IsNullOrEmpty(internalName))
                {
                  // Each column is looked up by internal name on the source master list. The
                  // ppField pairs that list with the field, so the update pass can find the same
                  // column on the target by internal name and title.
                  Microsoft.SharePoint.SPField spField = masterList.GetSPList().Fields.GetFieldByInternalName(internalName);
                  Brabefen.Replicator.Entities.ppField ppField = new Brabefen.Replicator.Entities.ppField(masterList, spField);
                  if (rollupEntity.LRColumns == null)
                    rollupEntity.LRColumns = new ArrayList();
                  rollupEntity.LRColumns.Add(ppField);
                }
              }
            }
          }
        }
      }
      // getNodeValue returns InnerXml, so the value is markup text, not decoded text. For example,
      // "A;B;" splits into "A", "B" and "", giving three URL entities, the last with an empty URL.
      // That trailing ';' is exactly what updateXMLQuery writes.
      string NodeValue = XmlConvert.DecodeName(this.getNodeValue(xmlDocument, "./QueryXml/LoadExclude"));
      if (string.IsNullOrEmpty(NodeValue))
        return;

      foreach (string loadExcludeUrl in NodeValue.Split(new char[1]{ ';' }))
      {
        Brabefen.Replicator.Entities.SPUrlEntity loadExcludeUrlEntity = new Brabefen.Replicator.Entities.SPUrlEntity()
        {
          ParentEntity = parentWeb
        };
        loadExcludeUrlEntity.SetUrl(loadExcludeUrl);
        if (rollupEntity.LoadExcludeUrls == null)
          rollupEntity.LoadExcludeUrls = new ArrayList();
        rollupEntity.LoadExcludeUrls.Add(loadExcludeUrlEntity);
      }
    }

    /// <summary>
    /// Runs the base update first, then rewrites QueryXML on the target item from the new entity's
    /// query. The target entity is returned whether or not anything was written.
    /// </summary>
    public override Brabefen.Entities.IEntity UpdateEntity(Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity, Brabefen.Entities.IEntity TargetEntity, bool IsNew)
    {
      base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
      Brabefen.Replicator.Entities.BambooListRollupListItemEntity newRollupEntity = (Brabefen.Replicator.Entities.BambooListRollupListItemEntity) NewEntity;
      Brabefen.Replicator.Entities.BambooListRollupListItemEntity targetRollupEntity = (Brabefen.Replicator.Entities.BambooListRollupListItemEntity) TargetEntity;
      // When the target has no list item, the query is left alone and the target is returned
      // unchanged.
      if (targetRollupEntity.GetSPListItem() != null)
      {
        // The item is taken after Refresh, and the new QueryXML is set on that instance before
        // saveListItem runs with SystemOverwrite.
        targetRollupEntity.Refresh();
        Microsoft.SharePoint.SPListItem spListItem = targetRollupEntity.GetSPListItem();
        string xmlQuery = this.updateXMLQuery(newRollupEntity, targetRollupEntity);
        // updateXMLQuery returns an empty string when the new entity has no XMLQuery. In that case
        // nothing is saved.
        if (!string.IsNullOrEmpty(xmlQuery))
        {
          spListItem["QueryXML"] = xmlQuery;
          this.saveListItem(newRollupEntity, targetRollupEntity.ParentList.ParentWeb, targetRollupEntity, true, false, false, ListItemOperations.ListItemUpdateType.SystemOverwrite, IsNew);
        }
      }
      return targetRollupEntity;
    }

    /// <summary>
    /// Resolves a list by its title under a URL: first the site collection, then the web inside it,
    /// then the list, wrapped in a new list entity bound to that web.
    /// </summary>
    private Brabefen.Replicator.Entities.ReplicatorListEntity getList(string URL, Brabefen.Replicator.Entities.ReplicatorWebEntity Web, string ListName)
    {
      // Leading dots are stripped, so "../sites/a" becomes "/sites/a". In a list name, "_x0020_"
      // becomes a space, so "My_x0020_List" becomes "My List".
      URL = URL.TrimStart(new char[1]{ '.' });
      if (ListName.Contains("_x0020_"))
        ListName = ListName.Replace("_x0020_", " ");
      Brabefen.Replicator.Entities.ReplicatorSiteEntity siteByUrl = this.getSiteByURL(Web, URL, false);
      // The web part of the URL is whatever remains once the site URL is removed. A site URL S and
      // a URL of S + "/sub" give "/sub", which getWebByURL opens under that site.
      string webUrl = URL.Replace(siteByUrl.Url, "");
      Brabefen.Replicator.Entities.ReplicatorWebEntity webByUrl = this.getWebByURL(siteByUrl, webUrl);
      Brabefen.Replicator.Entities.ReplicatorListEntity replicatorListEntity = new Brabefen.Replicator.Entities.ReplicatorListEntity();
      replicatorListEntity.SetSPList(webByUrl, webByUrl.GetSPWeb().Lists[ListName]);
      return replicatorListEntity;
    }

    /// <summary>
    /// Finds the site collection for a URL in the web application of the given web.
    /// MatchUrlExactlyToSC only shows up in the trace text.
    /// </summary>
    private Brabefen.Replicator.Entities.ReplicatorSiteEntity getSiteByURL(Brabefen.Replicator.Entities.ReplicatorWebEntity Web, string SiteURL, bool MatchUrlExactlyToSC)
    {
      if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Inbound Work Item", "Start GetSiteByURL - SiteURL=" + SiteURL + " MatchUrlExactlyToSC=" + MatchUrlExactlyToSC.ToString());

      Brabefen.Replicator.Entities.ReplicatorSiteEntity replicatorSiteEntity = null;
      string guidString = SiteURL;
      // The lookup key is capped at 128 characters, so a 200-character URL is looked up by its
      // first 128 characters.
      if (guidString.Length > 128)
        guidString = guidString.Substring(0, 128);
      SPSite sp = Web.GetSPWeb().Site.WebApplication.Sites[guidString];
      // Without a site collection there is no web or list to resolve, so this stops the whole fill
      // or update with a replicator error.
      if (sp == null)
        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_SITE_COLLECTION", new object[1]
        {
          SiteURL
        }), false, false);

      // The looked-up SPSite stays open: getWebByURL opens webs through the entity's site.
      replicatorSiteEntity = new Brabefen.Replicator.Entities.ReplicatorSiteEntity();
      // The new site entity takes the parent entity of the given web's own site, not the web
      // itself.
      replicatorSiteEntity.SetSPSite(Web.ParentSite.ParentEntity, sp);
      if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Inbound Work Item", "End GetSiteByURL");
      return replicatorSiteEntity;
    }

    /// <summary>
    /// Opens a web from a URL in two tries, ignoring errors from either one. It throws a replicator
    /// error only when neither try yields a web ID.
    /// </summary>
    public Brabefen.Replicator.Entities.ReplicatorWebEntity getWebByURL(Brabefen.Replicator.Entities.ReplicatorSiteEntity ParentSite, string WebURL)
    {
      Brabefen.Replicator.Entities.ReplicatorWebEntity replicatorWebEntity = null;
      Microsoft.SharePoint.SPWeb spWeb = null;
      Guid guid = Guid.Empty;
      // A bare relative path gets a leading slash, so "sub" becomes "/sub". Full http(s) URLs and
      // rooted paths stay as they are.
      if (!WebURL.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !WebURL.StartsWith("/"))
        WebURL = "/" + WebURL;

      try
      {
        UriBuilder uriBuilder = new UriBuilder(WebURL);
        // The site stays open because the returned web depends on it.
        spWeb = new Microsoft.SharePoint.SPSite(WebURL).OpenWeb();
        guid = spWeb.ID;
      }
      catch
      {
      }
      if (spWeb == null)
      {
        // This second try opens the path relative to the given site entity, the form getList
        // passes after it removes the site URL.
        try
        {
          spWeb = ParentSite.GetSPSite().OpenWeb(WebURL);
          guid = spWeb.ID;
        }
        catch
        {
        }
      }
      // A web that opened but reported an empty ID counts as not found, the same as when both
      // tries failed.
      if (guid == Guid.Empty)
        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_WEB", new object[1]
        {
          WebURL
        }));

      if (spWeb != null)
      {
        replicatorWebEntity = new Brabefen.Replicator.Entities.ReplicatorWebEntity();
        replicatorWebEntity.SetSPWeb(ParentSite, spWeb);
      }
      return replicatorWebEntity;
    }

    /// <summary>
    /// Returns the InnerXml of the node the XPath selects, or an empty string when the document is
    /// null or nothing matches.
    /// </summary>
    private string getNodeValue(XmlDocument xmlDoc, string XPath)
    {
      string value = string.Empty;
      if (xmlDoc != null)
      {
        XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
        value = this.getNodeValue(xmlNode);
      }
      return value;
    }

    private string getNodeValue(XmlNode xmlNode)
    {
      string value = string.Empty;
      if (xmlNode != null)
        value = xmlNode.InnerXml;
      return value;
    }

    /// <summary>
    /// Returns an empty string, never null, when the document is null, the XPath matches nothing,
    /// or the attribute is missing.
    /// </summary>
    private string getAttributeValue(XmlDocument xmlDoc, string XPath, string AttributeName)
    {
      string value = string.Empty;
      if (xmlDoc != null)
      {
        XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
        if (xmlNode != null)
          value = this.getAttributeValue(xmlNode, AttributeName);
      }
      return value;
    }

    /// <summary>
    /// Looks the attribute up by name on this node only. A missing attribute or node gives an empty
    /// string.
    /// </summary>
    private string getAttributeValue(XmlNode xmlNode, string AttributeName)
    {
      string value = string.Empty;
      if (xmlNode != null)
      {
        XmlAttribute attribute = xmlNode.Attributes[AttributeName];
        if (attribute != null)
          value = attribute.Value;
      }
      return value;
    }

    /// <summary>
    /// Rebuilds the query XML for the target from the new entity's parsed properties. Each URL
    /// entity is re-parented to the target web, resolved with UpdateUrl, and its ContextUrl is
    /// written back encoded. List and column names are replaced with the target's titles. An empty
    /// string comes back only when there is no source query.
    /// </summary>
    private string updateXMLQuery(Brabefen.Replicator.Entities.BambooListRollupListItemEntity NewEntity, Brabefen.Replicator.Entities.BambooListRollupListItemEntity TargetEntity)
    {
      string updatedQuery = string.Empty;
      Brabefen.Replicator.Entities.ReplicatorWebEntity parentWeb = TargetEntity.ParentList.ParentWeb;
      string sourceQuery = NewEntity != null ? NewEntity.XMLQuery : string.Empty;
      if (!string.IsNullOrEmpty(sourceQuery))
      {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(sourceQuery);
        string siteUrl = string.Empty;
        string URL = string.Empty;
        // Without a site URL entity, siteUrl stays empty, and the list lookups below get an empty
        // URL.
        if (NewEntity.UrlFieldLRSiteURL != null)
        {
          NewEntity.UrlFieldLRSiteURL.ParentEntity = parentWeb;
          NewEntity.UrlFieldLRSiteURL.UpdateUrl();
          siteUrl = NewEntity.UrlFieldLRSiteURL.ContextUrl;
          this.setAttributeValue(xmlDocument, "./QueryXml/LRSite", "URL", XmlConvert.EncodeName(NewEntity.UrlFieldLRSiteURL.ContextUrl));
        }
        XmlNodeList listNodes = xmlDocument.SelectNodes("./QueryXml/LRSite/LREntity/LRList");
        if (listNodes != null && listNodes.Count > 0)
        {
          // The counter n advances only on named nodes. For nodes [Name=A, no Name, Name=B], i=0
          // uses ListNames[0], i=1 is skipped, and i=2 uses ListNames[1].
          for (int i = 0, n = 0; i < listNodes.Count; i++)
          {
            XmlNode xmlNode = listNodes[i];
            Brabefen.Replicator.Entities.ReplicatorListEntity list = null;
            // ListNames holds an entry only for the nodes with a Name, as the fill adds them.
            if (string.IsNullOrEmpty(this.getAttributeValue(xmlNode, "Name")))
              continue;
            string ListName = NewEntity.ListNames[n++].ToString();
            if (!string.IsNullOrEmpty(ListName))
              list = this.getList(siteUrl, parentWeb, ListName);
            if (list != null)
            {
              // Only attributes that already exist are overwritten, so a list node without an ID
              // attribute keeps none.
              this.setAttributeValue(xmlNode, "Name", list.Title);
              this.setAttributeValue(xmlNode, "ID", list.EntityId.ToString());
            }
          }
        }
        XmlNodeList excludeListNodes = xmlDocument.SelectNodes("./QueryXml/ExcludeLists/LRList");
        if (excludeListNodes != null && excludeListNodes.Count > 0)
        {
          for (int i = 0; i < excludeListNodes.Count; i++)
          {
            XmlNode xmlNode = excludeListNodes[i];
            if (NewEntity.ExcludeListURLs != null)
            {
              // The index i is the node position, which matches the entry that FillEntity added
              // for this same node.
              Brabefen.Replicator.Entities.SPUrlEntity excludeListUrl = (Brabefen.Replicator.Entities.SPUrlEntity) NewEntity.ExcludeListURLs[i];
              excludeListUrl.ParentEntity = parentWeb;
              excludeListUrl.UpdateUrl();
              this.setAttributeValue(xmlNode, "Site", XmlConvert.EncodeName(excludeListUrl.ContextUrl));
            }
          }
        }
        if (NewEntity.UrlFieldLMasterURL != null)
        {
          NewEntity.UrlFieldLMasterURL.ParentEntity = parentWeb;
          NewEntity.UrlFieldLMasterURL.UpdateUrl();
          URL = NewEntity.UrlFieldLMasterURL.ContextUrl;
          this.setAttributeValue(xmlDocument, "./QueryXml/Master", "URL", XmlConvert.EncodeName(NewEntity.UrlFieldLMasterURL.ContextUrl));
        }
        // The master list is resolved only when both the target master URL and the stored list
        // name are present. Otherwise the names, IDs and columns under Master keep their source
        // values.
        if ((!string.IsNullOrEmpty(URL) & URL.Length > 0) && !string.IsNullOrEmpty(NewEntity.MasterListName))
        {
          Brabefen.Replicator.Entities.ReplicatorListEntity replicatorListEntity = this.getList(URL, parentWeb, NewEntity.MasterListName);
          if (replicatorListEntity != null)
          {
            NewEntity.MasterListName = replicatorListEntity.Title;
            this.setAttributeValue(xmlDocument, "./QueryXml/Master", "Name", NewEntity.MasterListName);
          }
          if (replicatorListEntity != null)
          {
            XmlNodeList columnNodes = xmlDocument.SelectNodes("./QueryXml/Master/LRColumns/LRColumn");
            if (columnNodes != null && columnNodes.Count > 0)
            {
              for (int i = 0, n = 0; i < columnNodes.Count; i++)
              {
                XmlNode node = columnNodes[i];
                if (string.IsNullOrEmpty(this.getAttributeValue(node, "InternalName")))
                  continue;
                // As with the lists, n counts only the column nodes that have an InternalName,
                // matching the order in which FillEntity filled LRColumns.
                Brabefen.Replicator.Entities.ppField ppField = (Brabefen.Replicator.Entities.ppField) NewEntity.LRColumns[n++];
                ppField.SetContext(replicatorListEntity);
                // The column is searched on the target master list by both internal name and
                // title. When nothing is found, the node keeps its source attributes.
                Microsoft.SharePoint.SPField spField = new Brabefen.Replicator.Entities.ppField().FindField(replicatorListEntity, ppField.InternalName, ppField.Title);
                if (spField != null)
                {
                  this.setAttributeValue(node, "InternalName", spField.InternalName);
                  this.setAttributeValue(node, "DisplayName", spField.Title);
                  // The optional child Field node carries its own copies of the column's name,
                  // title, ID and static name. These are rewritten here so they agree with the
                  // target field.
                  XmlNode xmlNode = node.SelectSingleNode("Field");
                  if (xmlNode != null)
                  {
                    this.setAttributeValue(xmlNode, "Name", spField.InternalName);
                    this.setAttributeValue(xmlNode, "DisplayName", spField.Title);
                    this.setAttributeValue(xmlNode, "ID", spField.Id.ToString());
                    this.setAttributeValue(xmlNode, "StaticName", spField.StaticName);
                  }
                }
              }
            }
          }
        }
        // Each resolved URL is followed by ';', so two URLs A and B give "A;B;", and the whole
        // string is encoded once. FillEntity splits it back on ';'.
        if (NewEntity.LoadExcludeUrls != null && NewEntity.LoadExcludeUrls.Count > 0)
        {
          string NodeValue = string.Empty;
          foreach (Brabefen.Replicator.Entities.SPUrlEntity loadExcludeUrl in NewEntity.LoadExcludeUrls)
          {
            loadExcludeUrl.ParentEntity = parentWeb;
            loadExcludeUrl.UpdateUrl();
            NodeValue = NodeValue + loadExcludeUrl.ContextUrl + ";";
          }
          this.setNodeValue(xmlDocument, "./QueryXml/LoadExclude", XmlConvert.EncodeName(NodeValue));
        }
        updatedQuery = xmlDocument.OuterXml;
      }
      return updatedQuery;
    }

    /// <summary>
    /// Replaces the node's content as markup. When the document is null or the node is missing,
    /// nothing changes and no node is created.
    /// </summary>
    private void setNodeValue(XmlDocument xmlDoc, string XPath, string NodeValue)
    {
      if (xmlDoc == null)
        return;

      XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
      if (xmlNode == null)
        return;

      xmlNode.InnerXml = NodeValue;
    }

    /// <summary>
    /// Overwrites an attribute only when both the node and the attribute already exist. It never
    /// adds either, so the query keeps its source shape.
    /// </summary>
    private void setAttributeValue(XmlDocument xmlDoc, string XPath, string AttributeName, string AttributeValue)
    {
      if (xmlDoc == null)
        return;

      XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
      if (xmlNode == null)
        return;

      XmlAttribute attribute = xmlNode.Attributes[AttributeName];
      if (attribute == null)
        return;

      attribute.Value = AttributeValue;
    }

    /// <summary>
    /// Applies the same rule to a node already in hand: a missing attribute is left missing, not
    /// created.
    /// </summary>
    private void setAttributeValue(XmlNode xmlNode, string AttributeName, string AttributeValue)
    {
      if (xmlNode == null)
        return;

      XmlAttribute attribute = xmlNode.Attributes[AttributeName];
      if (attribute == null)
        return;

      attribute.Value = AttributeValue;
    }
  }
}
