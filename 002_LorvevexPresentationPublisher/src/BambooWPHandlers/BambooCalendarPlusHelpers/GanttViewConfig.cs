/*
 * Holds the three Gantt columns of the settings XML: percent, milestone and milestone date.
 * LoadData resolves each column against the given list from a DisplayName/InternalName pair of
 * paths under NodeSettings. UpdateData later gives each stored field a list as its context and
 * writes its title and internal name back to the same two paths. LoadData has to run first: until
 * then every field is null and UpdateData writes no column values.
 */
using System;
using System.Xml;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Lorvevex.Replicator.SharePointEntities;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;

namespace Lorvevex.PresentationPublisher.BambooWPHandlers.BambooCalendarPlusHelpers
{
  [Serializable]
  internal class GanttViewConfig
  {
    private ppField _ppFieldGanttViewPercentColumn;
    private ppField _ppFieldGanttViewMileStoneColumn;
    private ppField _ppFieldGanttViewMileStoneDateColumn;

    public GanttViewConfig()
    {
    }

    public ppField ppFieldGanttViewPercentColumn
    {
      get { return _ppFieldGanttViewPercentColumn; }
    }
    public ppField ppFieldGanttViewMileStoneColumn
    {
      get { return _ppFieldGanttViewMileStoneColumn; }
    }
    public ppField ppFieldGanttViewMileStoneDateColumn
    {
      get { return _ppFieldGanttViewMileStoneDateColumn; }
    }

    /// <summary>
    /// All three fields keep their earlier values when NodeSettings or the list is null, or when
    /// the list yields no SharePoint list, so a load that cannot run leaves what a previous call
    /// set.
    /// </summary>
    public void LoadData(ReplicatorListEntity List, ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      if (NodeSettings != null && List != null && List.GetSPList() != null)
      {
        _ppFieldGanttViewPercentColumn = BambooViewColumnHelper.GetFieldInfo(List, NodeSettings, "GanttViewPercentColumn/DisplayName", "GanttViewPercentColumn/InternalName");
        _ppFieldGanttViewMileStoneColumn = BambooViewColumnHelper.GetFieldInfo(List, NodeSettings, "GanttViewMileStoneColumn/DisplayName", "GanttViewMileStoneColumn/InternalName");
        _ppFieldGanttViewMileStoneDateColumn = BambooViewColumnHelper.GetFieldInfo(List, NodeSettings, "GanttViewMileStoneDateColumn/DisplayName", "GanttViewMileStoneDateColumn/InternalName");
      }
    }

    /// <summary>
    /// Each column is handled on its own, and a null field skips its two nodes, leaving their
    /// current text in NodeSettings. SetContext(List) is called before Title and InternalName are
    /// read, so both values are taken only after the field has List as its context.
    /// </summary>
    public void UpdateData(ReplicatorListEntity List, ReplicatorWebEntity Web, XmlNode NodeSettings)
    {
      if (List != null && List.GetSPList() != null)
      {
        if (ppFieldGanttViewPercentColumn != null)
        {
          ppFieldGanttViewPercentColumn.SetContext(List);
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "GanttViewPercentColumn/DisplayName", _ppFieldGanttViewPercentColumn.Title);
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "GanttViewPercentColumn/InternalName", _ppFieldGanttViewPercentColumn.InternalName);
        }
        if (ppFieldGanttViewMileStoneColumn != null)
        {
          ppFieldGanttViewMileStoneColumn.SetContext(List);
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "GanttViewMileStoneColumn/DisplayName", _ppFieldGanttViewMileStoneColumn.Title);
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "GanttViewMileStoneColumn/InternalName", _ppFieldGanttViewMileStoneColumn.InternalName);
        }
        if (ppFieldGanttViewMileStoneDateColumn != null)
        {
          ppFieldGanttViewMileStoneDateColumn.SetContext(List);
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "GanttViewMileStoneDateColumn/DisplayName", _ppFieldGanttViewMileStoneDateColumn.Title);
          BambooViewColumnHelper.SetNodeValue(NodeSettings, "GanttViewMileStoneDateColumn/InternalName", _ppFieldGanttViewMileStoneDateColumn.InternalName);
        }
      }
    }
  }
}
