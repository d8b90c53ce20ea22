using System.Windows;
using System.Windows.Controls;

namespace BootStrapper
{
    /// <summary>
    /// Interaction logic for Progress Bar
    /// </summary>
    public partial class ProgressForm : Window
    {
        public ProgressForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set progress bar contorl.
        /// </summary>
        /// <param name="percent">contains percent</param>
        public void SetPercent(int percent)
        {
            // The bar's 0 to 100 range clamps the value. Callers send 1 to 100.
            progressBar.Value = percent;
        }
    }
}
