/*
 * Backs the screen that reports the outcome of license activation. The constructor copies the key,
 * the activation flag and any error text from the shared MainWindowViewModel into bound
 * properties, picking check or cross images. Back returns to the main, online or offline screen
 * depending on that shared state. Next runs the setup through BootStrapperExecutionCode, then
 * returns to the main screen. Failures in each step are caught and passed to ShowError with a
 * context message.
 */
using System;
using System.Windows.Input;

namespace BootStrapper.ViewModels
{
    /// <summary>
    /// Installation status view Model
    /// </summary>
    public class AfterActivationViewModel : ViewModelBase
    {
        #region Private Fields
        private string _nextbuttonurl;

        private string _activationMessage;

        private string _licenseKeyText;

        private ICommand _nextCommand;

        private ICommand _backCommand;

        private bool _isEnableNextButton;

        private string _imageUrl;

        private string _errorMessage;

        /// <summary>
        /// Holds the error text built in a catch block before it is handed to ShowError.
        /// </summary>
        private string _message;
        #endregion Private Fields

        #region Constructors
        /// <summary>
        /// Initializes Map view model class with default property settings.
        /// </summary>
        public AfterActivationViewModel()
        {
            try
            {
                LicenseKeyText = MainWindowViewModel.Instance.LicenseKey;
                // The Next button's enabled state mirrors the shared activation flag.
                IsEnableNextButton = MainWindowViewModel.Instance.IsLicenseActivated;

                // On failure, the error text comes from the shared view model so the screen can
                // show why activation failed; on success it is cleared.
                if (MainWindowViewModel.Instance.IsLicenseActivated == true)
                {
                    ImageUrl = "../Images/Check.png";
                    ActivationMessage = "Your License is now activated.";
                    NextButtonUrl = "../Images/NextEnabled.png";
                    ErrorMessage = string.Empty;
                }
                else
                {
                    ActivationMessage = "Your License could not be activated.";
                    ImageUrl = "../Images/Cross.png";
                    NextButtonUrl = "../Images/NextDisabled.png";
                    ErrorMessage = MainWindowViewModel.Instance.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                _message = string.Format("An error occurred while loading activation status screen. Error:'{0}'", ex.Message); 
                ShowError(_message);
            }
        }
        #endregion Constructors

        /// <summary>
        /// Created lazily on first read, so bindings get the same command each time unless the
        /// setter replaces it.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                if (_backCommand == null)
                {
                    _backCommand = new DelegateCommand(GoBack);
                }
                return _backCommand;
            }
            set
            {
                _backCommand = value;
            }
        }

        /// <summary>
        /// Lazily wraps LaunchSetUpExe; the command parameter is not used by it.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                if (_nextCommand == null)
                {
                    _nextCommand = new DelegateCommand(LaunchSetUpExe);
                }
                return _nextCommand;
            }
            set
            {
                _nextCommand = value;
            }
        }

        /// <summary>
        /// Each setter raises PropertyChanged with its own property name so bound controls refresh.
        /// The string must match the property name exactly.
        /// </summary>
        public bool IsEnableNextButton
        {
            get
            {
                return _isEnableNextButton;
            }
            set
            {
                _isEnableNextButton = value;
                RaisePropertyChangedEvent("IsEnableNextButton");
            }
        }

        public string NextButtonUrl
        {
            get
            {
                return _nextbuttonurl;
            }

            set
            {
                _nextbuttonurl = value;
                RaisePropertyChangedEvent("NextButtonUrl");
            }
        }

        public string ImageUrl
        {
            get
            {
                return _imageUrl;
            }
            set
            {
                _imageUrl = value;
                RaisePropertyChangedEvent("ImageUrl");
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                RaisePropertyChangedEvent("ErrorMessage");
            }
        }

        public string ActivationMessage
        {
            get
            {
                return _activationMessage;
            }
            set
            {
                _activationMessage = value;
                RaisePropertyChangedEvent("ActivationMessage");
            }
        }

        public string LicenseKeyText
        {
            get
            {
                return _licenseKeyText;
            }
            set
            {
                _licenseKeyText = value;
                RaisePropertyChangedEvent("LicenseKeyText");
            }
        }

        #region Private methods
        /// <summary>
        /// This function will called when user clicks GoBack button
        /// </summary>
        /// <param name="parameter"></param>
        private void GoBack(object parameter)
        {
            try
            {
                // Order matters here. A successful activation always goes to the main screen,
                // whatever mode was chosen, and only failures return to the screen for the
                // selected mode.
                if (MainWindowViewModel.Instance.IsLicenseActivated == true)
                {
                    MainWindowViewModel.Instance.Content = new BootStrapperViewModel();
                }
                else if (MainWindowViewModel.Instance.IsOnlineActivationSelected==true)
                {
                    MainWindowViewModel.Instance.Content = new ActivateLicenseViewModel();
                }
                else
                {
                    MainWindowViewModel.Instance.Content = new OfflineActivationViewModel();
                }
            }
            catch (Exception ex)
            {
                _message = string.Format("An error occurred while moving back from activation status screen. Error:'{0}'", ex.Message);
                ShowError(_message);
            }
        }

        /// <summary>
        /// Launch Set Up Exe Method.
        /// </summary>
        private void LaunchSetUpExe(object parameter)
        {
            try
            {
                var bootStrapperExecutionCode = new BootStrapperExecutionCode();
                // SetupBackgroundWorker shows a modal progress dialog and returns only when it
                // closes, so the next lines run after the installer's window appears or it exits.
                // Passing true makes the completion handler show and focus the main window again.
                bootStrapperExecutionCode.SetupBackgroundWorker(MainWindowViewModel.Instance.SetupName, true);

                // Resets the main window to the start screen and brings it to the foreground.
                MainWindowViewModel.Instance.Content = new BootStrapperViewModel();
                MainWindowViewModel.Instance.Bootstrapper.Activate();
            }
            catch (Exception ex)
            {
                _message = string.Format("An error occurred while launching '{0}' set up. Error:'{1}'", Constants.PRODUCT_NAME, ex.Message);
                ShowError(_message);
            }
        }
        #endregion Private methods
    }
}
