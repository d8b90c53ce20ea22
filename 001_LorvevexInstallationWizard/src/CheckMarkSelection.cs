using DevExpress.XtraGrid.Views.Grid;

namespace Lorvevex.InstallationWizard.CheckMarkSelection
{
    /// <summary>
    /// The rows of a grid view that are checked: the rows the user selected in the view (it allows several).
    /// </summary>
    internal class GridCheckMarksSelection
    {
        private readonly GridView view;

        public GridCheckMarksSelection(GridView view)
        {
            this.view = view;
        }

        public bool IsRowSelected(int rowHandle)
        {
            return this.view.IsRowSelected(rowHandle);
        }
    }
}
