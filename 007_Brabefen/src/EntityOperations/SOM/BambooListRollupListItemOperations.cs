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
  /// <summary>
  /// Captures a list-rollup item's query definition on the source and rewrites it on the target so
  /// its site, list and column references resolve there.
  /// </summary>
  public class BambooListRollupListItemOperations : Brabefen.EntityOperations.SOM.ListItemOperations
  {
		public BambooListRollupListItemOperations()
		{
		}

    /// <summary>
    /// Reads the QueryXML field into URL entities, list titles and fields that updateXMLQuery later
    /// re-resolves against the target web.
    /// </summary>
    public override void FillEntity(Brabefen.Entities.IEntity Entity, Brabefen.Entities.EntityFillLevel FillLevel, System.Enum EntityCustomFillLevelFlag, string AdditionalData)
    {
      base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
      // Only a contents fill parses the query; lighter fill levels stop after the base list-item
      // fill.
      if (!OperationBase.TestFillContents(FillLevel))
        return;

      Brabefen.Replicator.Entities.BambooListRollupListItemEntity entity1 = (Brabefen.Replicator.Entities.BambooListRollupListItemEntity) Entity;
      Brabefen.Replicator.Entities.ReplicatorWebEntity parentWeb = entity1.ParentList.ParentWeb;
      string fieldValue = entity1.GetFieldValue("QueryXML").ToString();
      if (string.IsNullOrEmpty(fieldValue))
        return;

      // The raw XML is kept as the template that updateXMLQuery edits in place, so any element
      // left unresolved passes to the target unchanged.
      entity1.XMLQuery = fieldValue;
      XmlDocument xmlDocument = new XmlDocument();
      // A null resolver stops LoadXml from fetching external DTDs or entities named in the stored
      // field.
      xmlDocument.XmlResolver = null;
      xmlDocument.LoadXml(fieldValue);
      // URLs in the query are stored XML-name-encoded, so they are decoded here and re-encoded on
      // write.
      string contextUrl1 = XmlConvert.DecodeName(this.getAttributeValue(xmlDocument, "./QueryXml/LRSite", "URL"));
      entity1.UrlFieldLRSiteURL = new Brabefen.Replicator.Entities.SPUrlEntity()
      {
        ParentEntity = (Brabefen.Entities.IEntity) parentWeb
      };
      entity1.UrlFieldLRSiteURL.SetUrl(contextUrl1);
      // ListNames holds one title per LRList node that has a Name, in node order; updateXMLQuery
      // skips the nodes without one in the same way.
      XmlNodeList elementsByTagName1 = xmlDocument.SelectNodes("./QueryXml/LRSite/LREntity/LRList");
      if (elementsByTagName1 != null && elementsByTagName1.Count > 0)
      {
        for (int i = 0; i < elementsByTagName1.Count; i++)
        {
          string str = string.Empty;
          XmlNode node = elementsByTagName1[i];
          Brabefen.Replicator.Entities.ReplicatorListEntity listByListName = (Brabefen.Replicator.Entities.ReplicatorListEntity) null;
          // List names may carry "_x0020_" for spaces; getList also replaces that sequence itself.
          str = XmlConvert.DecodeName(this.getAttributeValue(node, "Name"));
          if (!string.IsNullOrEmpty(str))
            listByListName = this.getList(contextUrl1, parentWeb, str);
          if (listByListName != null)
          {
            if (entity1.ListNames == null)
              entity1.ListNames = new ArrayList();
            entity1.ListNames.Add((object) listByListName.Title);
          }
        }
      }
      // One URL entity is added per node even when the Site attribute is empty, so ExcludeListURLs
      // keeps the node order and count that updateXMLQuery indexes by.
      XmlNodeList elementsByTagName2 = xmlDocument.SelectNodes("./QueryXml/ExcludeLists/LRList");
      if (elementsByTagName2 != null && elementsByTagName2.Count > 0)
      {
        for (int i = 0; i < elementsByTagName2.Count; i++)
        {
          XmlNode xmlNode = elementsByTagName2[i];
          string contextUrl2 = XmlConvert.DecodeName(this.getAttributeValue(xmlNode, "Site"));
          Brabefen.Replicator.Entities.SPUrlEntity spUrlEntity = new Brabefen.Replicator.Entities.SPUrlEntity()
          {
            ParentEntity = (Brabefen.Entities.IEntity) parentWeb
          };
          spUrlEntity.SetUrl(contextUrl2);
          if (entity1.ExcludeListURLs == null)
            entity1.ExcludeListURLs = new ArrayList();
          entity1.ExcludeListURLs.Add((object) spUrlEntity);
        }
      }
      string contextUrl3 = XmlConvert.DecodeName(this.getAttributeValue(xmlDocument, "./QueryXml/Master", "URL"));
      // The Length test adds nothing once IsNullOrEmpty has passed; both must hold.
      if (!string.IsNullOrEmpty(contextUrl3) & contextUrl3.Length > 0)
      {
        Brabefen.Replicator.Entities.SPUrlEntity spUrlEntity1 = new Brabefen.Replicator.Entities.SPUrlEntity()
        {
          ParentEntity = (Brabefen.Entities.IEntity) parentWeb
        };
        spUrlEntity1.SetUrl(contextUrl3);
        entity1.UrlFieldLMasterURL = spUrlEntity1;
        entity1.MasterListName = this.getAttributeValue(xmlDocument, "./QueryXml/Master", "Name");
        if (!string.IsNullOrEmpty(entity1.MasterListName))
        {
          Brabefen.Replicator.Entities.ReplicatorListEntity listByListName1 = (Brabefen.Replicator.Entities.ReplicatorListEntity) null;
          listByListName1 = this.getList(contextUrl3, parentWeb, entity1.MasterListName);
          // Title is read before the null check, so a master list that cannot be resolved throws
          // here instead of being skipped.
          entity1.MasterListName = listByListName1.Title;
          if (listByListName1 != null)
          {
            // LRColumns is filled only for columns with an InternalName; updateXMLQuery skips the
            // column nodes without one in the same way.
            XmlNodeList elementsByTagName3 = xmlDocument.SelectNodes("./QueryXml/Master/LRColumns/LRColumn");
            if (elementsByTagName3 != null && elementsByTagName3.Count > 0)
            {
              for (int i = 0; i < elementsByTagName3.Count; i++)
              {
                string internalName = this.getAttributeValue(elementsByTagName3[i], "InternalName");
                if (!string.IsNullOrEmpty(internalName))
                {
                  // Field lookup by internal name runs against the source master list; ppField
                  // carries the field so it can be matched again on the target.
                  Microsoft.SharePoint.SPField spField = listByListName1.GetSPList().Fields.GetFieldByInternalName(internalName);
                  Brabefen.Replicator.Entities.ppField ppField = new Brabefen.Replicator.Entities.ppField(listByListName1, spField);
                  if (entity1.LRColumns == null)
                    entity1.LRColumns = new ArrayList();
                  entity1.LRColumns.Add((object) ppField);
                }
              }
            }
          }
        }
      }
      // LoadExclude holds a ';'-separated URL list, e.g. "a;b;" splits into "a", "b" and a
      // trailing empty entry, each turned into a URL entity.
      string NodeValue = XmlConvert.DecodeName(this.getNodeValue(xmlDocument, "./QueryXml/LoadExclude"));
      if (string.IsNullOrEmpty(NodeValue))
        return;

      foreach (string loadExcludeUrl in NodeValue.Split(new char[1]{ ';' }))
      {
        Brabefen.Replicator.Entities.SPUrlEntity spUrlEntity2 = new Brabefen.Replicator.Entities.SPUrlEntity()
        {
          ParentEntity = (Brabefen.Entities.IEntity) parentWeb
        };
        spUrlEntity2.SetUrl(loadExcludeUrl);
        if (entity1.LoadExcludeUrls == null)
          entity1.LoadExcludeUrls = new ArrayList();
        entity1.LoadExcludeUrls.Add((object) spUrlEntity2);
      }
    }

    /// <summary>
    /// After the base update, the target item's QueryXML is replaced with the query rewritten for
    /// the target, then saved with a system overwrite.
    /// </summary>
    public override Brabefen.Entities.IEntity UpdateEntity(Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity, Brabefen.Entities.IEntity TargetEntity, bool IsNew)
    {
      base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
      Brabefen.Replicator.Entities.BambooListRollupListItemEntity entity1 = (Brabefen.Replicator.Entities.BambooListRollupListItemEntity) NewEntity;
      Brabefen.Replicator.Entities.BambooListRollupListItemEntity entity2 = (Brabefen.Replicator.Entities.BambooListRollupListItemEntity) TargetEntity;
      if (entity2.GetSPListItem() != null)
      {
        // Refresh makes the item reflect the base update before the field is overwritten and saved
        // again.
        entity2.Refresh();
        Microsoft.SharePoint.SPListItem spListItem = entity2.GetSPListItem();
        string xmlQuery = this.updateXMLQuery(entity1, entity2);
        // An empty result means the source held no query, and the target field is left as is.
        if (!string.IsNullOrEmpty(xmlQuery))
        {
          spListItem["QueryXML"] = (object) xmlQuery;
          this.saveListItem((Brabefen.Replicator.Entities.ReplicatorListItemEntity) entity1, entity2.ParentList.ParentWeb, (Brabefen.Replicator.Entities.ReplicatorListItemEntity) entity2, true, false, false, ListItemOperations.ListItemUpdateType.SystemOverwrite, IsNew);
        }
      }
      return (Brabefen.Entities.IEntity) entity2;
    }

    /// <summary>
    /// Resolves a list by URL and name: finds the site collection, treats the remainder of the URL
    /// as the web path, then looks the list up by title in that web.
    /// </summary>
    private Brabefen.Replicator.Entities.ReplicatorListEntity getList(string URL, Brabefen.Replicator.Entities.ReplicatorWebEntity Web, string ListName)
    {
      // Leading dots are stripped, e.g. "../sites/a" becomes "/sites/a".
      URL = URL.TrimStart(new char[1]{ '.' });
      if (ListName.Contains("_x0020_"))
        ListName = ListName.Replace("_x0020_", " ");
      Brabefen.Replicator.Entities.ReplicatorSiteEntity siteByUrl = this.getSiteByURL(Web, URL, false);
      string str = URL.Replace(siteByUrl.Url, "");
      Brabefen.Replicator.Entities.ReplicatorWebEntity webByUrl = this.getWebByURL(siteByUrl, str);
      Brabefen.Replicator.Entities.ReplicatorListEntity replicatorListEntity = new Brabefen.Replicator.Entities.ReplicatorListEntity();
      // The list indexer on the web throws when no list has that title, so a missing list surfaces
      // as an exception, not null.
      replicatorListEntity.SetSPList(webByUrl, webByUrl.GetSPWeb().Lists[ListName]);
      return replicatorListEntity;
    }

    private Brabefen.Replicator.Entities.ReplicatorSiteEntity getSiteByURL(Brabefen.Replicator.Entities.ReplicatorWebEntity Web, string SiteURL, bool MatchUrlExactlyToSC)
    {
      if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Inbound Work Item", "Start GetSiteByURL - SiteURL=" + SiteURL + " MatchUrlExactlyToSC=" + MatchUrlExactlyToSC.ToString());

      Brabefen.Replicator.Entities.ReplicatorSiteEntity replicatorSiteEntity = (Brabefen.Replicator.Entities.ReplicatorSiteEntity) null;
      string guidString = SiteURL;
      // Input longer than 128 characters is cut before the site collection lookup by URL.
      if (guidString.Length > 128)
        guidString = guidString.Substring(0, 128);
      SPSite sp = Web.GetSPWeb().Site.WebApplication.Sites[guidString];
      if (sp == null)
        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_SITE_COLLECTION", new object[1]
        {
          (object) SiteURL
        }), false, false);

      // The looked-up SPSite stays open: getWebByURL opens webs through the entity's site.
      replicatorSiteEntity = new Brabefen.Replicator.Entities.ReplicatorSiteEntity();
      replicatorSiteEntity.SetSPSite(Web.ParentSite.ParentEntity, sp);
      if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Inbound Work Item", "End GetSiteByURL");
      return replicatorSiteEntity;
    }

    /// <summary>
    /// Tries to open the web first as a full site URL, then relative to the parent site collection;
    /// a failure in either is swallowed and only an empty ID counts as not found.
    /// </summary>
    public Brabefen.Replicator.Entities.ReplicatorWebEntity getWebByURL(Brabefen.Replicator.Entities.ReplicatorSiteEntity ParentSite, string WebURL)
    {
      Brabefen.Replicator.Entities.ReplicatorWebEntity replicatorWebEntity = (Brabefen.Replicator.Entities.ReplicatorWebEntity) null;
      Microsoft.SharePoint.SPWeb spWeb = (Microsoft.SharePoint.SPWeb) null;
      Guid guid = Guid.Empty;
      // A path without a scheme or leading slash gets one, e.g. "b" becomes "/b", which OpenWeb
      // expects as server-relative.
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
        try
        {
          spWeb = ParentSite.GetSPSite().OpenWeb(WebURL);
          guid = spWeb.ID;
        }
        catch
        {
        }
      }
      if (guid == Guid.Empty)
        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_WEB", new object[1]
        {
          (object) WebURL
        }));

      if (spWeb != null)
      {
        replicatorWebEntity = new Brabefen.Replicator.Entities.ReplicatorWebEntity();
        replicatorWebEntity.SetSPWeb(ParentSite, spWeb);
      }
      return replicatorWebEntity;
    }

    private string getNodeValue(XmlDocument xmlDoc, string XPath)
    {
      string str = string.Empty;
      if (xmlDoc != null)
      {
        XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
        str = this.getNodeValue(xmlNode);
      }
      return str;
    }

    /// <summary>
    /// InnerXml is returned, so markup inside the node comes back unescaped as text.
    /// </summary>
    private string getNodeValue(XmlNode xmlNode)
    {
      string str = string.Empty;
      if (xmlNode != null)
        str = xmlNode.InnerXml;
      return str;
    }

    private string getAttributeValue(XmlDocument xmlDoc, string XPath, string AttributeName)
    {
      string str = string.Empty;
      if (xmlDoc != null)
      {
        XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
        if (xmlNode != null)
          str = this.getAttributeValue(xmlNode, AttributeName);
      }
      return str;
    }

    private string getAttributeValue(XmlNode xmlNode, string AttributeName)
    {
      string str = string.Empty;
      if (xmlNode != null)
      {
        XmlAttribute attribute = xmlNode.Attributes[AttributeName];
        if (attribute != null)
          str = attribute.Value;
      }
      return str;
    }

    /// <summary>
    /// Rewrites the stored query against the target web; attributes missing from the XML are left
    /// absent, since the setters only change existing attributes.
    /// </summary>
    private string updateXMLQuery(Brabefen.Replicator.Entities.BambooListRollupListItemEntity NewEntity, Brabefen.Replicator.Entities.BambooListRollupListItemEntity TargetEntity)
    {
      string str1 = string.Empty;
      Brabefen.Replicator.Entities.ReplicatorWebEntity parentWeb = TargetEntity.ParentList.ParentWeb;
      string str2 = NewEntity != null ? NewEntity.XMLQuery : string.Empty;
      if (!string.IsNullOrEmpty(str2))
      {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(str2);
        string str3 = string.Empty;
        string URL = string.Empty;
        if (NewEntity.UrlFieldLRSiteURL != null)
        {
          // Re-parenting to the target web before UpdateUrl makes ContextUrl point at the matching
          // target location.
          NewEntity.UrlFieldLRSiteURL.ParentEntity = (Brabefen.Entities.IEntity) parentWeb;
          NewEntity.UrlFieldLRSiteURL.UpdateUrl();
          str3 = NewEntity.UrlFieldLRSiteURL.ContextUrl;
          this.setAttributeValue(xmlDocument, "./QueryXml/LRSite", "URL", XmlConvert.EncodeName(NewEntity.UrlFieldLRSiteURL.ContextUrl));
        }
        XmlNodeList elementsByTagName1 = xmlDocument.SelectNodes("./QueryXml/LRSite/LREntity/LRList");
        if (elementsByTagName1 != null && elementsByTagName1.Count > 0)
        {
          for (int i = 0, n = 0; i < elementsByTagName1.Count; i++)
          {
            XmlNode xmlNode = elementsByTagName1[i];
            Brabefen.Replicator.Entities.ReplicatorListEntity list = (Brabefen.Replicator.Entities.ReplicatorListEntity) null;
            // ListNames holds an entry only for the nodes with a Name, as the fill adds them.
            if (string.IsNullOrEmpty(this.getAttributeValue(xmlNode, "Name")))
              continue;
            string ListName = NewEntity.ListNames[n++].ToString();
            if (!string.IsNullOrEmpty(ListName))
              list = this.getList(str3, parentWeb, ListName);
            if (list != null)
            {
              this.setAttributeValue(xmlNode, "Name", list.Title);
              this.setAttributeValue(xmlNode, "ID", list.EntityId.ToString());
            }
          }
        }
        XmlNodeList elementsByTagName2 = xmlDocument.SelectNodes("./QueryXml/ExcludeLists/LRList");
        if (elementsByTagName2 != null && elementsByTagName2.Count > 0)
        {
          for (int i = 0; i < elementsByTagName2.Count; i++)
          {
            XmlNode xmlNode = elementsByTagName2[i];
            if (NewEntity.ExcludeListURLs != null)
            {
              // Indexed by position; the fill adds one entry per ExcludeLists node, which keeps
              // the two aligned.
              Brabefen.Replicator.Entities.SPUrlEntity excludeListUrl = (Brabefen.Replicator.Entities.SPUrlEntity) NewEntity.ExcludeListURLs[i];
              excludeListUrl.ParentEntity = (Brabefen.Entities.IEntity) parentWeb;
              excludeListUrl.UpdateUrl();
              this.setAttributeValue(xmlNode, "Site", XmlConvert.EncodeName(excludeListUrl.ContextUrl));
            }
          }
        }
        if (NewEntity.UrlFieldLMasterURL != null)
        {
          NewEntity.UrlFieldLMasterURL.ParentEntity = (Brabefen.Entities.IEntity) parentWeb;
          NewEntity.UrlFieldLMasterURL.UpdateUrl();
          URL = NewEntity.UrlFieldLMasterURL.ContextUrl;
          this.setAttributeValue(xmlDocument, "./QueryXml/Master", "URL", XmlConvert.EncodeName(NewEntity.UrlFieldLMasterURL.ContextUrl));
        }
        // The master list and its columns are remapped only when a target master URL and a list
        // name both exist.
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
            XmlNodeList elementsByTagName3 = xmlDocument.SelectNodes("./QueryXml/Master/LRColumns/LRColumn");
            if (elementsByTagName3 != null && elementsByTagName3.Count > 0)
            {
              for (int i = 0, n = 0; i < elementsByTagName3.Count; i++)
              {
                XmlNode node = elementsByTagName3[i];
                if (string.IsNullOrEmpty(this.getAttributeValue(node, "InternalName")))
                  continue;
                Brabefen.Replicator.Entities.ppField ppField = (Brabefen.Replicator.Entities.ppField) NewEntity.LRColumns[n++];
                ppField.SetContext(replicatorListEntity);
                // Matching uses the source column's internal name and title against the target
                // master list, so renamed columns can still be found.
                Microsoft.SharePoint.SPField spField = new Brabefen.Replicator.Entities.ppField().FindField(replicatorListEntity, ppField.InternalName, ppField.Title);
                if (spField != null)
                {
                  this.setAttributeValue(node, "InternalName", spField.InternalName);
                  this.setAttributeValue(node, "DisplayName", spField.Title);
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
        if (NewEntity.LoadExcludeUrls != null && NewEntity.LoadExcludeUrls.Count > 0)
        {
          string NodeValue = string.Empty;
          foreach (Brabefen.Replicator.Entities.SPUrlEntity loadExcludeUrl in NewEntity.LoadExcludeUrls)
          {
            loadExcludeUrl.ParentEntity = (Brabefen.Entities.IEntity) parentWeb;
            loadExcludeUrl.UpdateUrl();
            // Each URL is followed by ';', so the rebuilt value always ends with a separator.
            NodeValue = NodeValue + loadExcludeUrl.ContextUrl + ";";
          }
          this.setNodeValue(xmlDocument, "./QueryXml/LoadExclude", XmlConvert.EncodeName(NodeValue));
        }
        str1 = xmlDocument.OuterXml;
      }
      return str1;
    }

    private void setNodeValue(XmlDocument xmlDoc, string XPath, string NodeValue)
    {
      if (xmlDoc == null)
        return;

      XmlNode xmlNode = xmlDoc.SelectSingleNode(XPath);
      if (xmlNode == null)
        return;

      // Assigned as InnerXml, so the value is parsed as markup, not set as text.
      xmlNode.InnerXml = NodeValue;
    }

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
    /// An attribute that does not exist is never created; only existing values change.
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
