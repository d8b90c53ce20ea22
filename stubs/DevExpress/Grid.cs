// Stands in for DevExpress XtraGrid (the WinForms data grid) under Mono: a grid control listing the rows of its data source, one column per field, through its main view.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid
{
    /// <summary>
    /// Shows the rows of its DataSource through its MainView, in a list with a column per field.
    /// </summary>
    public class GridControl : Control, ISupportInitialize
    {
        private readonly ListView list = new ListView();
        private readonly ViewRepositoryCollection viewCollection = new ViewRepositoryCollection();
        private object dataSource;
        private BaseView mainView;

        public GridControl()
        {
            this.list.Dock = DockStyle.Fill;
            this.list.View = View.Details;
            this.list.FullRowSelect = true;
            this.list.HideSelection = false;
            this.list.MultiSelect = false;
            this.list.SelectedIndexChanged += delegate
            {
                if (this.mainView != null && this.list.FocusedItem != null)
                {
                    this.mainView.FocusRow(this.list.FocusedItem.Index);
                }
            };
            this.Controls.Add(this.list);
        }

        public object DataSource
        {
            get { return this.dataSource; }
            set
            {
                this.dataSource = value;
                this.RefreshDataSource();
            }
        }

        public BaseView MainView
        {
            get { return this.mainView; }
            set
            {
                this.mainView = value;
                if (value != null)
                {
                    value.GridControl = this;
                }
                this.RefreshDataSource();
            }
        }

        public ViewRepositoryCollection ViewCollection
        {
            get { return this.viewCollection; }
        }

        internal ListView List
        {
            get { return this.list; }
        }

        /// <summary>
        /// Reads the data source's rows again.
        /// </summary>
        public void RefreshDataSource()
        {
            if (this.mainView != null)
            {
                this.mainView.RefreshData();
            }
        }

        /// <summary>
        /// Both calls are empty here, so nothing is held back between BeginInit and EndInit,
        /// whereas the DevExpress grid defers its updates until EndInit.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// The views of a grid control.
    /// </summary>
    public class ViewRepositoryCollection : Collection<BaseView>
    {
        public void AddRange(BaseView[] views)
        {
            foreach (BaseView view in views)
            {
                this.Add(view);
            }
        }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>
    /// A column, showing one field of the rows.
    /// </summary>
    public class GridColumn
    {
        private int width = 75;

        public GridColumn()
        {
        }

        internal GridColumn(string fieldName)
        {
            this.FieldName = fieldName;
        }

        internal Views.Grid.GridView View { get; set; }

        public string FieldName { get; set; }

        public int Width
        {
            get { return this.width; }
            set
            {
                this.width = value;
                if (this.View != null)
                {
                    this.View.OnColumnWidthChanged(this);
                }
            }
        }
    }

    /// <summary>
    /// The columns of a view; a column is found by its field name.
    /// </summary>
    public class GridColumnCollection : Collection<GridColumn>
    {
        private readonly Views.Grid.GridView view;

        internal GridColumnCollection(Views.Grid.GridView view)
        {
            this.view = view;
        }

        public GridColumn this[string fieldName]
        {
            get
            {
                foreach (GridColumn column in this)
                {
                    if (column.FieldName == fieldName)
                    {
                        return column;
                    }
                }
                return null;
            }
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            item.View = this.view;
            base.InsertItem(index, item);
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowFilterPanelMode
    {
        Default,
        Never
    }

    /// <summary>
    /// A way of showing a grid control's data.
    /// </summary>
    public abstract class BaseView : Component, ISupportInitialize
    {
        public GridControl GridControl { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Reads the rows of the grid control's data source again and shows them.
        /// </summary>
        public abstract void RefreshData();

        internal abstract void FocusRow(int rowHandle);

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public class GridOptionsBehavior
    {
        public GridOptionsBehavior()
        {
            this.Editable = true;
        }

        public bool Editable { get; set; }
    }

    public class GridOptionsCustomization
    {
        public GridOptionsCustomization()
        {
            this.AllowFilter = true;
            this.AllowGroup = true;
            this.AllowSort = true;
        }

        public bool AllowFilter { get; set; }

        public bool AllowGroup { get; set; }

        public bool AllowSort { get; set; }
    }

    public class GridOptionsMenu
    {
        public GridOptionsMenu()
        {
            this.EnableColumnMenu = true;
        }

        public bool EnableColumnMenu { get; set; }
    }

    public class GridOptionsSelection
    {
        public GridOptionsSelection()
        {
            this.EnableAppearanceFocusedCell = true;
        }

        public bool EnableAppearanceFocusedCell { get; set; }

        public bool MultiSelect { get; set; }
    }

    public class GridOptionsView
    {
        public GridOptionsView()
        {
            this.ColumnAutoWidth = true;
            this.ShowGroupPanel = true;
        }

        public bool ColumnAutoWidth { get; set; }

        public bool RowAutoHeight { get; set; }

        public ShowFilterPanelMode ShowFilterPanelMode { get; set; }

        public bool ShowGroupPanel { get; set; }
    }

    /// <summary>
    /// Appearances used when the view is printed.
    /// </summary>
    public class GridViewPrintAppearances
    {
        private readonly AppearanceObject row = new AppearanceObject();

        public AppearanceObject Row
        {
            get { return this.row; }
        }
    }

    /// <summary>
    /// Shows the data source's rows in their order (a row handle is the row's index in the data
    /// source), one column per field of the rows when no columns were added; the first row is
    /// focused once there are rows.
    /// </summary>
    public class GridView : BaseView
    {
        private readonly GridColumnCollection columns;
        private readonly GridViewPrintAppearances appearancePrint = new GridViewPrintAppearances();
        /// <summary>
        /// Of the option objects below, this stub reads only OptionsSelection.MultiSelect, in
        /// RefreshData. The rest, AppearancePrint and HorzScrollStep are only stored, whereas
        /// DevExpress applies them, for example by showing the group panel or letting the user sort
        /// by a column.
        /// </summary>
        private readonly GridOptionsBehavior optionsBehavior = new GridOptionsBehavior();
        private readonly GridOptionsCustomization optionsCustomization = new GridOptionsCustomization();
        private readonly GridOptionsMenu optionsMenu = new GridOptionsMenu();
        private readonly GridOptionsSelection optionsSelection = new GridOptionsSelection();
        private readonly GridOptionsView optionsView = new GridOptionsView();
        private int focusedRowHandle = -1;

        public GridView()
        {
            this.columns = new GridColumnCollection(this);
        }

        public GridColumnCollection Columns
        {
            get { return this.columns; }
        }

        public GridViewPrintAppearances AppearancePrint
        {
            get { return this.appearancePrint; }
        }

        public GridOptionsBehavior OptionsBehavior
        {
            get { return this.optionsBehavior; }
        }

        public GridOptionsCustomization OptionsCustomization
        {
            get { return this.optionsCustomization; }
        }

        public GridOptionsMenu OptionsMenu
        {
            get { return this.optionsMenu; }
        }

        public GridOptionsSelection OptionsSelection
        {
            get { return this.optionsSelection; }
        }

        public GridOptionsView OptionsView
        {
            get { return this.optionsView; }
        }

        public int HorzScrollStep { get; set; }

        private IList Rows
        {
            get { return this.GridControl == null ? null : ListBindingHelper.GetList(this.GridControl.DataSource) as IList; }
        }

        private int RowCount
        {
            get { return this.Rows == null ? 0 : this.Rows.Count; }
        }

        /// <summary>
        /// The handle of the row at the given index of the data source.
        /// </summary>
        public int GetRowHandle(int dataSourceIndex)
        {
            // A row handle equals the data source index here because this stub never sorts, groups
            // or filters rows. In DevExpress a data row's handle follows the order the view shows,
            // so it can differ from the data source index once rows are sorted.
            return dataSourceIndex >= 0 && dataSourceIndex < this.RowCount ? dataSourceIndex : int.MinValue;
        }

        /// <summary>
        /// The data source index of the focused row, -1 when no row is focused.
        /// </summary>
        public int GetFocusedDataSourceRowIndex()
        {
            return this.focusedRowHandle >= 0 && this.focusedRowHandle < this.RowCount ? this.focusedRowHandle : -1;
        }

        /// <summary>
        /// Whether the row is selected in the grid.
        /// </summary>
        public bool IsRowSelected(int rowHandle)
        {
            ListView list = this.GridControl == null ? null : this.GridControl.List;
            return list != null && rowHandle >= 0 && rowHandle < list.Items.Count && list.Items[rowHandle].Selected;
        }

        public void MoveFirst()
        {
            this.FocusRow(this.RowCount > 0 ? 0 : -1);
        }

        public override void RefreshData()
        {
            if (this.GridControl == null)
            {
                return;
            }
            object dataSource = this.GridControl.DataSource;
            PropertyDescriptorCollection fields = dataSource == null ? null : ListBindingHelper.GetListItemProperties(dataSource);
            if (this.columns.Count == 0 && fields != null)
            {
                foreach (PropertyDescriptor field in fields)
                {
                    this.columns.Add(new GridColumn(field.Name));
                }
            }

            ListView list = this.GridControl.List;
            list.BeginUpdate();
            list.MultiSelect = this.optionsSelection.MultiSelect;
            list.Columns.Clear();
            foreach (GridColumn column in this.columns)
            {
                list.Columns.Add(column.FieldName, column.Width);
            }
            list.Items.Clear();
            IList rows = this.Rows;
            for (int i = 0; rows != null && i < rows.Count; i++)
            {
                string[] cells = new string[this.columns.Count];
                for (int c = 0; c < cells.Length; c++)
                {
                    PropertyDescriptor field = fields == null ? null : fields.Find(this.columns[c].FieldName, false);
                    cells[c] = field == null ? string.Empty : Convert.ToString(field.GetValue(rows[i]));
                }
                list.Items.Add(new ListViewItem(cells));
            }
            list.EndUpdate();

            int count = this.RowCount;
            this.FocusRow(count == 0 ? -1 : Math.Max(0, Math.Min(this.focusedRowHandle, count - 1)));
        }

        internal override void FocusRow(int rowHandle)
        {
            this.focusedRowHandle = rowHandle;
            ListView list = this.GridControl == null ? null : this.GridControl.List;
            if (list != null && rowHandle >= 0 && rowHandle < list.Items.Count && !list.Items[rowHandle].Focused)
            {
                list.Items[rowHandle].Focused = true;
                list.Items[rowHandle].Selected = true;
            }
        }

        internal void OnColumnWidthChanged(GridColumn column)
        {
            int index = this.columns.IndexOf(column);
            if (this.GridControl != null && index >= 0 && index < this.GridControl.List.Columns.Count)
            {
                this.GridControl.List.Columns[index].Width = column.Width;
            }
        }
    }
}
