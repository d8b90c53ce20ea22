// Stand-in for the Bamboo Solutions web parts (Bamboo.WebParts, BambooCalendarWebPart, Bamboo.Serialize): the parts and the settings the replicator reads and writes on them.
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using Bamboo.Serialize;

namespace Bamboo.WebParts
{
    /// <summary>
    /// List Rollup grid view: the site the rollup starts from.
    /// </summary>
    public class LRGridViewWebPart : WebPart
    {
        public string SiteURL { get; set; }
    }

    /// <summary>
    /// Poll voting: the site that holds the poll and the page voters go to.
    /// </summary>
    public class PollVoting : WebPart
    {
        public string SiteURL { get; set; }

        public string DestinationURL { get; set; }
    }

    /// <summary>
    /// Chart Plus: where its data comes from ("SP" for a SharePoint list) and the settings XML of
    /// that list source.
    /// </summary>
    public class Chart : WebPart
    {
        public string DataSourcesType { get; set; }

        public string SharePointConfiguration { get; set; }
    }

    /// <summary>
    /// Cross List: the parent list and view, the child list and view, and the columns shown.
    /// </summary>
    public class CrossList : WebPart
    {
        public string ListName { get; set; }

        public string ListGUID { get; set; }

        public string ViewName { get; set; }

        public string ViewGUID { get; set; }

        public string ChildListName { get; set; }

        public string ChildViewName { get; set; }

        /// <summary>
        /// "list title*view ID*view title".
        /// </summary>
        public string ChildListAndChildView { get; set; }

        public string DisplayColumns { get; set; }
    }

    /// <summary>
    /// Data Viewer: the settings XML of its SharePoint parameters and the path of its resources.
    /// </summary>
    public class BambooSPGridView : WebPart
    {
        public string ParameterSharepoint { get; set; }

        public string ResourcePath { get; set; }
    }

    /// <summary>
    /// Group Email: the list, view and e-mail column it mails from, and the groups it mails to.
    /// </summary>
    public class GroupEmail : WebPart
    {
        public string ListSource { get; set; }

        public string ListSourceGuidID { get; set; }

        public string ListView { get; set; }

        public string ListViewGuidID { get; set; }

        public string ListEmailColumn { get; set; }

        public string ListEmailColumnGuidID { get; set; }

        public string ListGroup { get; set; }

        public string CheckListSiteGroupGuidID { get; set; }
    }

    /// <summary>
    /// Mini Calendar: the Calendar Plus site, the list and view shown, and its title and start
    /// date columns.
    /// </summary>
    public class MiniCalendar : WebPart
    {
        public string URLCalendarPlusSite { get; set; }

        public string ListName { get; set; }

        public string ListGuid { get; set; }

        public string ViewName { get; set; }

        public string ViewGuid { get; set; }

        public string DisplayColumnName { get; set; }

        public string StartDate { get; set; }
    }

    /// <summary>
    /// Project Portfolio Dashboard: the project list and the settings XML of each of its views.
    /// </summary>
    public class ProjectPortfolioDashboard : WebPart
    {
        public string ListName { get; set; }

        public string ActiveProjectBudgetConfiguration { get; set; }

        public string ActiveProjectHealthCalculatedConfiguration { get; set; }

        public string ActiveProjectHealthConfiguration { get; set; }

        public string GanttViewConfiguration { get; set; }

        public string TypesOfActiveProjectsConfiguration { get; set; }

        public string PhasesOfActiveProjectsConfiguration { get; set; }

        public string OverallHealthOfActiveProjectsConfiguration { get; set; }

        public string AtRiskProjectsConfiguration { get; set; }

        public string PlannedversusActualEffortConfiguration { get; set; }
    }

    /// <summary>
    /// Task Master: the task list, the columns it shows, colours and draws as progress bars, and
    /// the internal names of the columns each role is read from.
    /// </summary>
    public class TaskMaster : WebPart
    {
        private readonly List<ViewColumn> _showColumns = new List<ViewColumn>();
        private readonly List<ViewColumn> _colorCodeValues = new List<ViewColumn>();
        private readonly List<ViewColumn> _progressBarColumn = new List<ViewColumn>();

        public string ListName { get; set; }

        public string ListGUID { get; set; }

        public List<ViewColumn> ShowColumns
        {
            get { return this._showColumns; }
        }

        public List<ViewColumn> ColorCodeValues
        {
            get { return this._colorCodeValues; }
        }

        public List<ViewColumn> ProgressBarColumn
        {
            get { return this._progressBarColumn; }
        }

        public string OwningTaskColumnGUID { get; set; }

        public string RelatedTaskColumnGUID { get; set; }

        public string ColorCodeColumnGUID { get; set; }

        public string EndDateColumnGUID { get; set; }

        public string EndDateMileStoneColumnGUID { get; set; }

        public string MileStoneColumnGUID { get; set; }

        public string MileStoneLabelColumnGUID { get; set; }

        public string StartDateColumnGUID { get; set; }

        public string StartDateMileStoneColumnGUID { get; set; }
    }

    /// <summary>
    /// Tree View: the list and view shown and the views offered ("ID;" each).
    /// </summary>
    public class TreeView : WebPart
    {
        public string ListName { get; set; }

        public string ListGuid { get; set; }

        public string ViewName { get; set; }

        public string ViewGuid { get; set; }

        public string SelectedViewsName { get; set; }

        public string SelectedViewsGUID { get; set; }
    }
}

namespace Bamboo.Serialize
{
    /// <summary>
    /// A column as a part shows it.
    /// </summary>
    public class ViewColumn
    {
        public ViewColumn(string ID, string InternalName, string DisplayName, string HexColor, int Width)
        {
            this.ID = ID;
            this.InternalName = InternalName;
            this.DisplayName = DisplayName;
            this.HexColor = HexColor;
            this.Width = Width;
        }

        public string ID { get; set; }

        public string InternalName { get; set; }

        public string DisplayName { get; set; }

        public string HexColor { get; set; }

        public int Width { get; set; }
    }
}

namespace BambooCalendarWebPart
{
    /// <summary>
    /// Calendar Plus: the settings XML of its SharePoint list sources.
    /// </summary>
    public class BambooCalendar : WebPart
    {
        public string SharePointConfiguration { get; set; }
    }
}
