/*
 * Main window code-behind. It refuses to start for a user outside the local Administrators role.
 * Otherwise it binds to the shared MainWindowViewModel and registers itself there so view models
 * can hide, show and activate it. Closing asks for confirmation first.
 */
using BootStrapper.ViewModels;
using System.Security.Principal;
using System.Windows;

namespace BootStrapper
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks the current Windows identity against the built-in Administrators role. Under UAC,
        /// a non-elevated process reports false.
        /// </summary>
        private bool IsLocalAdminUser
        {
            get
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                return user != null && new WindowsPrincipal(user).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Default MainWindow constructor
        /// </summary>
        public MainWindow()
        {
            // Returning before InitializeComponent leaves the window unbuilt, and Close ends it
            // right after the error message.
            if (!IsLocalAdminUser)
            {
                MessageBox.Show(Constants.ELEVATED_PERMISSIONS_MESSAGE, Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            InitializeComponent();
            DataContext = MainWindowViewModel.Instance;
            MainWindowViewModel.Instance.Bootstrapper = this;
        }

        /// <summary>
        /// Exit Function
        /// </summary>
        /// <param name="sender">reference parameter</param>
        /// <param name="e">RoutedEventArgs e parameter</param>
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            var caption = string.Format("{0} Installation", Constants.PRODUCT_NAME);
            // The caption reads like '<product> Installation', and only Yes closes the window.
            var messageBoxResult = MessageBox.Show(string.Format("Are you sure you want to exit {0}?", caption), caption, MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (messageBoxResult == MessageBoxResult.Yes)
            {
                Close();
            }
        }
    }
}
