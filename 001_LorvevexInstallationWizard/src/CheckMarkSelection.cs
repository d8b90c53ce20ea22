using System.Collections;

using DevExpress.XtraGrid.Views.Grid;

namespace Lorvevex.InstallationWizard.CheckMarkSelection
{
    /// <summary>
    /// The rows of a grid view that are checked, by row handle.
    /// </summary>
    internal class GridCheckMarksSelection
    {
        private readonly GridView view;
        private readonly ArrayList selection = new ArrayList();

        public GridCheckMarksSelection(GridView view)
        {
            this.view = view;
        }

        public GridView View
        {
            get { return this.view; }
        }

        public bool IsRowSelected(int rowHandle)
        {
            return this.selection.Contains(rowHandle);
        }

        public void SelectRow(int rowHandle, bool select)
        {
            if (select && !this.selection.Contains(rowHandle))
            {
                this.selection.Add(rowHandle);
            }
            else if (!select)
            {
                this.selection.Remove(rowHandle);
            }
        }
    }
}
