using System.Windows;

namespace BootStrapper.ViewModels
{
    /// <summary>
    /// Main window view model, shared by all screens through Instance. Content is the screen shown
    /// in the main window; the licence key and activation state are kept here for later screens.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        #region Private Fields

        private static MainWindowViewModel _instance;

        private ViewModelBase _content;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Starts on the bootstrapper screen.
        /// </summary>
        private MainWindowViewModel()
        {
            Content = new BootStrapperViewModel();
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// The single instance, created on first read.
        /// </summary>
        public static MainWindowViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MainWindowViewModel();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Screen view model shown in the main window.
        /// </summary>
        public ViewModelBase Content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value;
                RaisePropertyChangedEvent("Content");
            }
        }

        /// <summary>
        /// The main window, hidden and shown again while a setup runs.
        /// </summary>
        public Window Bootstrapper { get; set; }

        /// <summary>
        /// Licence key the user entered.
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// True for online activation, false for offline activation.
        /// </summary>
        public bool IsOnlineActivationSelected { get; set; }

        /// <summary>
        /// True once the licence is activated.
        /// </summary>
        public bool IsLicenseActivated { get; set; }

        /// <summary>
        /// Error text of a failed activation.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Setup file launched after activation.
        /// </summary>
        public string SetupName { get; set; }

        #endregion Public Properties
    }
}
