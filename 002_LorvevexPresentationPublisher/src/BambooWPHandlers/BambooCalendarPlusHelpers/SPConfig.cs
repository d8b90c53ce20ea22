/*
 * Holds the main list settings: the list and its site, a view, six display columns, a filter block
 * and the Gantt mouse-over columns. LoadData resolves the list through getSPConfigList, reads the
 * view by GUID, builds each column from its DisplayName/InternalName pair, loads a FilterConfig
 * and packages the mouse-over Field nodes. UpdateData resolves the list again and writes the list
 * title, view, columns, filter and mouse-over columns back into NodeSettings. _listName, _viewUrl
 * and _ppSharePointSiteUrl carry over from LoadData and decide how UpdateData finds the list and
 * view.
 */
using System;
using System.Collections;
using System.Xml;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Lorvevex.Replicator.SharePointEntities;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;

namespace Lorvevex.PresentationPublisher.BambooWPHandlers.BambooCalendarPlusHelpers
{
  [Serializable]
  internal class SPConfig
  {
    private string _listName = string.Empty;
    private string _viewName = string.Empty;
    private string _viewUrl = string.Empty;
    private ppField _ppFieldDisplayColumn;
    private ppField _ppFieldStartDate;
    private ppField _ppFieldEndDate;
    private ppField _ppFieldDescriptionColumn;
    private ppField _ppFieldColorCodeColumn;
    private ppField _ppFieldIconColorCodeColumn;
    /// <summary>
    /// UpdateData casts each item to ppField and pairs it with the GanttViewMouseOverColumns/Field
    /// node at the same index.
    /// </summary>
    private ArrayList _ganntViewColumns;
    private FilterConfig _filterConfig;
    private SPUrlEntity _ppSharePointSiteUrl;

    public SPConfig()
    {
    }
    
    public string ListName
    {
      get { return _listName; }
    }
    public string ViewName
    {
      get { return _viewName; }
    }
    public string ViewUrl
    {
      get { return _viewUrl; }
    }
    public ppField ppFieldDisplayColumn
    {
      get { return _ppFieldDisplayColumn; }
    }
    public ppField ppFieldStartDate
    {
      get { return _ppFieldStartDate; }
    }
    public ppField ppFieldEndDate
    {
      get { return _ppFieldEndDate; }
    }
    public ppField ppFieldDescriptionColumn
    {
      get { return _ppFieldDescriptionColumn; }
    }
    public ppField ppFieldColorCodeColumn
    {
      get { return _ppFieldColorCodeColumn; }
    }
    public ppField ppFieldIconColorCodeColumn
    {
      get { return _ppFieldIconColorCodeColumn; }
    }
    public ArrayList GanntViewColumns
    {
      get { return _ganntViewColumns; }
    }
    public FilterConfig FilterConfig
    {
      get { return _filterConfig; }
    }
    public SPUrlEntity ppSharePointSiteUrl
    {
      get { return _ppSharePointSiteUrl; }
    }

    /// <summary>
    /// Example: on the first call _listName is empty, so ListName and ListGuid are read from the
    /// XML and the lookup uses both. Once LoadData stores the list title, later calls look the list
    /// up by that title with Guid.Empty and no longer read ListGuid.
    /// </summary>
    private ReplicatorListEntity getSPConfigList(ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      ReplicatorListEntity list = null;

      string spSharePointSiteUrl = string.Empty;
      if (_ppSharePointSiteUrl == null)
        spSharePointSiteUrl = BambooViewColumnHelper.GetNodeValue(NodeSettings, "SharePointSite");
      else
      {
        _ppSharePointSiteUrl.SetContext(Web);
        spSharePointSiteUrl = _ppSharePointSiteUrl.ContextUrl;
      }

      if (!string.IsNullOrEmpty(ListName))
        list = BambooViewColumnHelper.GetList(Web, spSharePointSiteUrl, ListName, Guid.Empty);

      else
      {
        // _listName is set from the node before the lookup, so ListName on the next line returns
        // it. It stays set even when no list is found, which turns later calls into by-name
        // lookups.
        _listName = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ListName");
        string spListGuid = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ListGuid");
        if (!string.IsNullOrEmpty(_listName) && !string.IsNullOrEmpty(spListGuid))
          list = BambooViewColumnHelper.GetList(Web, spSharePointSiteUrl, ListName, new Guid(spListGuid));

        // The URL entity is created whenever the SharePointSite value is non-empty, whether or not
        // a list was found.
        if (!string.IsNullOrEmpty(spSharePointSiteUrl))
        {
          _ppSharePointSiteUrl = new SPUrlEntity();
          _ppSharePointSiteUrl.SetContext(Web, spSharePointSiteUrl);
        }
      }
      return list;
    }

    public void LoadData(ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      if (NodeSettings != null)
      {
        ReplicatorListEntity list = this.getSPConfigList(Web, NodeSettings);

        // The view name from the XML stays as it is unless a view with the stored GUID is found;
        // _viewUrl is set only in that case.
        _viewName = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ViewName");
        string viewGuid = BambooViewColumnHelper.GetNodeValue(NodeSettings, "ViewGuid");

        if (list != null && list != null)
        {
          _listName = list.Title;
          if (list != null && list.GetSPList() != null)
          {
            if (!string.IsNullOrEmpty(_viewName) && !string.IsNullOrEmpty(viewGuid))
            {
              SPView view = null;
              try
              {
                // An ArgumentException from the collection lookup is treated as no view, which
                // keeps the XML view name and leaves _viewUrl empty.
                view = list.GetSPList().Views[new Guid(viewGuid)];
              }
              catch (ArgumentException)
              {
                view = null;
              }
              if (view != null)
              {
                _viewName = view.Title;
                _viewUrl = view.Url;
              }
            }

            _ppFieldDisplayColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "DisplayColumn/DisplayName", "DisplayColumn/InternalName");
            _ppFieldStartDate = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "FieldStartDate/DisplayName", "FieldStartDate/InternalName");
            _ppFieldEndDate = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "FieldEndDate/DisplayName", "FieldEndDate/InternalName");
            _ppFieldDescriptionColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "DescriptionColumn/DisplayName", "DescriptionColumn/InternalName");
            _ppFieldColorCodeColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "ColorCodeColumn/DisplayName", "ColorCodeColumn/InternalName");
            _ppFieldIconColorCodeColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "IconColorCodeColumn/DisplayName", "IconColorCodeColumn/InternalName");

            // A new FilterConfig replaces any earlier one on each load that reaches this point. It
            // receives the FilterConfig child node, which is null when that node is absent.
            _filterConfig = new FilterConfig();
            _filterConfig.LoadData(list, Web, NodeSettings.SelectSingleNode("FilterConfig"));

            _ganntViewColumns = BambooViewColumnHelper.PackageNodes(list, NodeSettings, "GanttViewMouseOverColumns/Field", "DisplayName", "InternalName");                         
          }
        }
      }
    }

    public void UpdateData(ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      if (NodeSettings != null)
      {
        ReplicatorListEntity list = this.getSPConfigList(Web, NodeSettings);
        if (list != null && list != null)
        {
          if (_ppSharePointSiteUrl != null)
          {
            _ppSharePointSiteUrl.SetContext(Web);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "SharePointSite", _ppSharePointSiteUrl.ContextUrl);
          }

          // ListName is written on every update that finds a list, so the node always holds the
          // list's current title.
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "ListName", list.Title);
          _listName = list.Title;

          if (list != null && list.GetSPList() != null)
          {
            // The view is found by the URL saved at load time, not by its GUID. ViewGuid is then
            // rewritten with the ID of the view found that way, so the stored GUID follows the
            // list that getSPConfigList returned.
            if (!string.IsNullOrEmpty(_viewUrl))
            {
              SPView view = list.FindExistingView(_viewUrl);
              if (view != null)
              {
                BambooViewColumnHelper.SetNodeValue(NodeSettings, "ViewName", view.Title);
                BambooViewColumnHelper.SetNodeValue(NodeSettings, "ViewGuid", view.ID.ToString());
              }
            }

            // Each of the six columns gets the list as its context and is written back only when
            // it was resolved; a null one leaves its two nodes as they are.
            if (ppFieldDisplayColumn != null)
            {
              ppFieldDisplayColumn.SetContext(list);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "DisplayColumn/DisplayName", ppFieldDisplayColumn.Title);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "DisplayColumn/InternalName", _ppFieldDisplayColumn.InternalName);
            }

            if (_ppFieldStartDate != null)
            {
              _ppFieldStartDate.SetContext(list);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "FieldStartDate/DisplayName", _ppFieldStartDate.Title);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "FieldStartDate/InternalName", _ppFieldStartDate.InternalName);
            }

            if (ppFieldEndDate != null)
            {
              ppFieldEndDate.SetContext(list);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "FieldEndDate/DisplayName", _ppFieldEndDate.Title);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "FieldEndDate/InternalName", _ppFieldEndDate.InternalName);
            }

            if (ppFieldDescriptionColumn != null)
            {
              ppFieldDescriptionColumn.SetContext(list);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "DescriptionColumn/DisplayName", _ppFieldDescriptionColumn.Title);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "DescriptionColumn/InternalName", _ppFieldDescriptionColumn.InternalName);
            }

            if (ppFieldColorCodeColumn != null)
            {
              ppFieldColorCodeColumn.SetContext(list);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "ColorCodeColumn/DisplayName", _ppFieldColorCodeColumn.Title);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "ColorCodeColumn/InternalName", _ppFieldColorCodeColumn.InternalName);
            }

            if (ppFieldIconColorCodeColumn != null)
            {
              ppFieldIconColorCodeColumn.SetContext(list);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "IconColorCodeColumn/DisplayName", _ppFieldIconColorCodeColumn.Title);
              BambooViewColumnHelper.SetNodeValue(NodeSettings, "IconColorCodeColumn/InternalName", _ppFieldIconColorCodeColumn.InternalName);
            }

            // This is skipped when LoadData did not reach the column stage, because _filterConfig
            // is created only there.
            if (this.FilterConfig != null)
              this.FilterConfig.UpdateData(list, Web, NodeSettings.SelectSingleNode("FilterConfig"));

            XmlNodeList ganttViewFields = NodeSettings.SelectNodes("GanttViewMouseOverColumns/Field");
            // Example: three Field nodes and three packaged columns are paired 0-0, 1-1 and 2-2.
            // Each non-null item has its DisplayName and InternalName children rewritten, while a
            // null item leaves its node unchanged.
            if ((ganttViewFields != null) && (ganttViewFields.Count > 0) && (GanntViewColumns != null) && (GanntViewColumns.Count > 0))
            {
              for (int i = 0; i < ganttViewFields.Count; i++)
              {
                if (GanntViewColumns[i] != null)
                {
                  ppField field = (ppField)GanntViewColumns[i];
                  if (field != null && field != null)
                  {
                    field.SetContext(list);
                    BambooViewColumnHelper.SetNodeValue(ganttViewFields[i], "DisplayName", field.Title);
                    BambooViewColumnHelper.SetNodeValue(ganttViewFields[i], "InternalName", field.InternalName);
                  }
                }
              }
            }
          }
        }
      }
    }
  }
}
