/*
 * Locates the holiday list named in the settings XML, resolves its display, start-date and
 * end-date columns, and writes those references back into the XML. getHolidayList is shared by
 * LoadData and UpdateData and chooses its lookup from state that LoadData leaves behind: the list
 * title in _holidayListName and the site URL entity in _ppHolidayConfigSiteUrl. On a first call
 * both are unset, so the site URL, list name and list GUID come from NodeSettings. Later calls use
 * the stored title with an empty GUID, and the stored URL entity with Web as its context.
 */
using System;
using System.Xml;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Lorvevex.Replicator.SharePointEntities;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.PresentationPublisher.BambooWPHandlers.BambooCalendarPlusHelpers
{
  [Serializable]
  internal class HolidayConfig
  {
    private const string _HOLIDAY_CONFIG_NODE_ROOT = "./SharePointConfig/HolidayConfig/";
    private string _holidayListName = string.Empty;
    private SPUrlEntity _ppHolidayConfigSiteUrl;
    private ppField _ppHolidayDisplayColumn;
    private ppField _ppHolidayStartDateColumn;
    private ppField _ppHolidayEndDateColumn;

    public HolidayConfig()
    {
    }
    
    public string HolidayListName
    {
      get { return _holidayListName; }
    }

    public SPUrlEntity ppHolidayConfigSiteUrl
    {
      get { return _ppHolidayConfigSiteUrl; }
    }
    public ppField ppHolidayDisplayColumn
    {
      get { return _ppHolidayDisplayColumn; }
    }
    public ppField ppHolidayStartDateColumn
    {
      get { return _ppHolidayStartDateColumn; }
    }
    public ppField ppHolidayEndDateColumn
    {
      get { return _ppHolidayEndDateColumn; }
    }

    /// <summary>
    /// Example: after LoadData has found a list titled Holidays, a later call takes the URL from
    /// _ppHolidayConfigSiteUrl with Web as its context. It then looks up Holidays with Guid.Empty
    /// and never reads HolidayListName or HolidayListGuid.
    /// </summary>
    private ReplicatorListEntity getHolidayList(ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      ReplicatorListEntity list = null;

      string holidaySiteUrl = string.Empty;
      if (_ppHolidayConfigSiteUrl == null)
        holidaySiteUrl = BambooViewColumnHelper.GetNodeValue(NodeSettings, "HolidaySiteUrl");
      else
      {
        _ppHolidayConfigSiteUrl.SetContext(Web);
        holidaySiteUrl = _ppHolidayConfigSiteUrl.ContextUrl;
      }

      string holidayListName = string.Empty;
      string holidayListGuid = string.Empty;

      if (!string.IsNullOrEmpty(_holidayListName))
        list = BambooViewColumnHelper.GetList(Web, holidaySiteUrl, _holidayListName, Guid.Empty);

      else
      {
        holidayListName = BambooViewColumnHelper.GetNodeValue(NodeSettings, "HolidayListName");
        holidayListGuid = BambooViewColumnHelper.GetNodeValue(NodeSettings, "HolidayListGuid");
        // Both nodes must be non-empty; otherwise no lookup is tried, the URL entity stays unset
        // and null is returned.
        if (!string.IsNullOrEmpty(holidayListName) && !string.IsNullOrEmpty(holidayListGuid))
        {
          try
          {
            list = BambooViewColumnHelper.GetList(Web, holidaySiteUrl, holidayListName, new Guid(holidayListGuid));
          }
          catch
          {
            // Any failure of the lookup, including GUID text that new Guid cannot parse, is
            // rethrown as a ReplicatorException naming the list and Web's URL; the original
            // exception is not passed on.
            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new object[] { holidayListName, Web.Url }));
          }
          // The URL entity is created only once the name-and-GUID lookup has run without throwing,
          // so later calls take the URL from it instead of from the HolidaySiteUrl node.
          _ppHolidayConfigSiteUrl = new SPUrlEntity();
          _ppHolidayConfigSiteUrl.SetContext(Web, holidaySiteUrl);
        }
      }
      return list;
    }

    public void LoadData(ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      if (NodeSettings != null)
      {
        ReplicatorListEntity list = getHolidayList(Web, NodeSettings);
        if (list != null)
        {
          // Storing the title switches getHolidayList to the by-name lookup on every later call.
          _holidayListName = list.Title;
          if (list != null && list.GetSPList() != null)
          {
            _ppHolidayDisplayColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "HolidayDisplayColumn/DisplayName", "HolidayDisplayColumn/InternalName");
            _ppHolidayStartDateColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "HolidayStartDate/DisplayName", "HolidayStartDate/InternalName");
            _ppHolidayEndDateColumn = BambooViewColumnHelper.GetFieldInfo(list, NodeSettings, "HolidayEndDate/DisplayName", "HolidayEndDate/InternalName");
          }
        }
      }
    }

    public void UpdateData(ReplicatorListEntity List, ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      if (NodeSettings != null)
      {
        ReplicatorListEntity list = this.getHolidayList(Web, NodeSettings);
        if (list != null && list.GetSPList() != null)
        {
          // The site URL is written back only when the entity exists, meaning a name-and-GUID
          // lookup has run in this call or an earlier one.
          if (_ppHolidayConfigSiteUrl != null)
          {
            _ppHolidayConfigSiteUrl.SetContext(Web);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidaySiteUrl", _ppHolidayConfigSiteUrl.ContextUrl);
          }

          // Columns get the holiday list found by getHolidayList as their context, not the List
          // argument. A null column leaves its two nodes untouched.
          if (ppHolidayDisplayColumn != null)
          {
            ppHolidayDisplayColumn.SetContext(list);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidayDisplayColumn/DisplayName", ppHolidayDisplayColumn.Title);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidayDisplayColumn/InternalName", _ppHolidayDisplayColumn.InternalName);
          }

          if (ppHolidayStartDateColumn != null)
          {
            ppHolidayStartDateColumn.SetContext(list);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidayStartDate/DisplayName", _ppHolidayStartDateColumn.Title);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidayStartDate/InternalName", _ppHolidayStartDateColumn.InternalName);
          }

          if (ppHolidayEndDateColumn != null)
          {
            ppHolidayEndDateColumn.SetContext(list);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidayEndDate/DisplayName", _ppHolidayEndDateColumn.Title);
            BambooViewColumnHelper.SetNodeValue(NodeSettings, "HolidayEndDate/InternalName", _ppHolidayEndDateColumn.InternalName);
          }
        }
      }
    }
        }
}
