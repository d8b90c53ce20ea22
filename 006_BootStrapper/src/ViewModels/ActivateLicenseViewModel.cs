using System;
using System.Windows.Controls;
using System.Windows.Input;


namespace BootStrapper.ViewModels
{
    /// <summary>
    /// Activate license view Model
    /// </summary>
    public class ActivateLicenseViewModel : ViewModelBase
    {
        #region Private Members
        /// <summary>
        /// Screen where the user enters a license key and picks online or offline activation. The
        /// key and the chosen mode are stored in MainWindowViewModel for later screens.
        /// </summary>
        private ICommand _activateOnline;

        private ICommand _activateOffline;

        private ICommand _backCommand;

        private ICommand _nextCommand;

        private bool _isEnableNextButton;

        private bool _isEnableBackButton;

        private bool _isTextBoxEnable;

        private string _nextbuttonurl;

        private bool _isActivatingLicense;

        private string _borderBrushForOnlineButton;

        private string _borderBrushForOfflineButton;

        private string _message;

        #endregion Private Members

        #region Constructor

        /// <summary>
        /// Initial state: the key box is editable, Back is enabled, Next is disabled with its
        /// disabled image, and neither mode button is outlined.
        /// </summary>
        public ActivateLicenseViewModel()
        {
            IsActivatingLicense = false;

            IsTextBoxEnable = true;

            //Set Next Button Url for Interactivity
            NextButtonUrl = "../Images/NextDisabled.png";

            //Set Enable Back Button
            IsEnableBackButton = true;

            //Set Disable Next Button
            IsEnableNextButton = false;

            //set the default border brush to transparent for Offline button
            BorderBrushForOfflineButton = "Transparent";

            //set the default border brush to transparent for OnLine button
            BorderBrushForOnlineButton = "Transparent";
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Getter setter for Activate License Online Button Command
        /// </summary>
        public ICommand ActivateOnline
        {
            get
            {
                // Each command is created on first read and then cached. The setter replaces it.
                if (_activateOnline == null)
                {
                    _activateOnline = new DelegateCommand(ActivateLicenseOnline);
                }
                return _activateOnline;
            }

            set
            {
                _activateOnline = value;
            }
        }

        /// <summary>
        /// Getter setter for Activate License Offline Button Command
        /// </summary>
        public ICommand ActivateOffline
        {
            get
            {
                if (_activateOffline == null)
                {
                    _activateOffline = new DelegateCommand(ActivateLicenseOffline);
                }
                return _activateOffline;
            }

            set
            {
                _activateOffline = value;
            }
        }

        /// <summary>
        /// Getter setter for Back Button Command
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
        /// Getter setter for Next Button Command
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                if (_nextCommand == null)
                {
                    _nextCommand = new DelegateCommand(GoNext);
                }
                return _nextCommand;
            }

            set
            {
                _nextCommand = value;
            }
        }

        /// <summary>
        ///  Getter setter for Next Button Boolean
        /// </summary>
        public bool IsEnableNextButton
        {
            get
            {
                return _isEnableNextButton;
            }

            set
            {
                // These setters raise PropertyChanged on every assignment, even when the value is
                // unchanged.
                _isEnableNextButton = value;
                RaisePropertyChangedEvent("IsEnableNextButton");
            }
        }

        /// <summary>
        ///  Getter setter for Back Button Boolean
        /// </summary>
        public bool IsEnableBackButton
        {
            get
            {
                return _isEnableBackButton;
            }

            set
            {
                _isEnableBackButton = value;
                RaisePropertyChangedEvent("IsEnableBackButton");
            }
        }

        /// <summary>
        ///  Getter setter for is TextBox Enable Boolean
        /// </summary>
        public bool IsTextBoxEnable
        {
            get
            {
                return _isTextBoxEnable;
            }

            set
            {
                _isTextBoxEnable = value;
                RaisePropertyChangedEvent("IsTextBoxEnable");
            }
        }

        /// <summary>
        ///  Getter setter for Next Image URL
        /// </summary>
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

        /// <summary>
        ///  Getter setter for is ActivatingLicense Boolean
        /// </summary>
        public bool IsActivatingLicense
        {
            get
            {
                return _isActivatingLicense;
            }
            set
            {
                // Unlike the other setters, this one raises no notification when the value is
                // unchanged.
                if (_isActivatingLicense == value)
                {
                    return;
                }
                _isActivatingLicense = value;
                RaisePropertyChangedEvent("IsActivatingLicense");
            }
        }

        /// <summary>
        ///  Getter setter for Online Border brush
        /// </summary>
        public string BorderBrushForOnlineButton
        {
            get
            {
                return _borderBrushForOnlineButton;
            }

            set
            {
                _borderBrushForOnlineButton = value;
                RaisePropertyChangedEvent("BorderBrushForOnlineButton");
            }
        }

        /// <summary>
        ///  Getter setter for Offline Border brush
        /// </summary>
        public string BorderBrushForOfflineButton
        {
            get
            {
                return _borderBrushForOfflineButton;
            }

            set
            {
                _borderBrushForOfflineButton = value;
                RaisePropertyChangedEvent("BorderBrushForOfflineButton");
            }
        }


        #endregion Public Properties

        #region Private Methods
        /// <summary>
        /// This function will called when user clicks Activate License Online button.
        /// </summary>
        /// <param name="parameter">Contains the License Key</param>
        private void ActivateLicenseOnline(object parameter)
        {
            // The parameter is expected to be the key TextBox. Any other parameter leaves
            // everything untouched.
            try
            {
                //Get Key from User
                var licenseTxtBox = parameter as TextBox;
                if (licenseTxtBox != null)
                {
                    // The trimmed key is stored before the emptiness check, so a blank entry still
                    // clears the shared key.
                    MainWindowViewModel.Instance.LicenseKey = licenseTxtBox.Text.Trim();
                    if (!string.IsNullOrEmpty(MainWindowViewModel.Instance.LicenseKey))
                    {
                        // AfterActivationViewModel.GoBack reads this flag to choose the screen to
                        // return to.
                        MainWindowViewModel.Instance.IsOnlineActivationSelected = true;
                        //Set Enable Next Button
                        IsEnableNextButton = true;
                        IsEnableBackButton = true;
                        // The key box is locked once a mode is chosen. GoBack unlocks it.
                        IsTextBoxEnable = false;
                        //Set Next Image URL for Interactivity
                        NextButtonUrl = "../Images/NextEnabled.png";

                        BorderBrushForOfflineButton = "Transparent";

                        // A black outline marks the chosen mode. The other button is cleared, so
                        // only one is ever outlined.
                        BorderBrushForOnlineButton = "Black";
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown through ShowError and not rethrown to the binding.
                _message = string.Format("An error occurred while selecting Online activation license option. Error:'{0}'", ex.Message);
                ShowError(_message);
            }
        }

        /// <summary>
        /// This function will called when user clicks Activate License Offline button.
        /// </summary>
        /// <param name="parameter">Contains the License Key</param>
        private void ActivateLicenseOffline(object parameter)
        {
            // Same as the online handler, except for the mode flag and which button is outlined.
            try
            {
                //Get Key from User
                var licenseTxtBox = parameter as TextBox;
                if (licenseTxtBox != null)
                {
                    MainWindowViewModel.Instance.LicenseKey = licenseTxtBox.Text.Trim();
                    if (!string.IsNullOrEmpty(MainWindowViewModel.Instance.LicenseKey)) 
                    {
                        // False selects the offline screen when AfterActivationViewModel goes
                        // back.
                        MainWindowViewModel.Instance.IsOnlineActivationSelected = false;
                        //Set Enable Next Button
                        IsEnableNextButton = true;
                        IsEnableBackButton = true;
                        IsTextBoxEnable = false;
                        //Set Next Image URL for Interactivity
                        NextButtonUrl = "../Images/NextEnabled.png";

                        BorderBrushForOfflineButton = "Black";

                        BorderBrushForOnlineButton = "Transparent";
                    }                    
                }                
            }
            catch (Exception ex)
            {
                _message = string.Format("An error occurred while selecting Offline activation license option. Error:'{0}'", ex.Message);
                ShowError(_message);
            }
        }

        /// <summary>
        /// This function will called when user clicks GoBack Next button.
        /// </summary>
        /// <param name="parameter">Container parameter</param>
        private void GoBack(object parameter)
        {
            // Clears IsLicenseActivated and shows a new BootStrapperViewModel. The shared key and
            // mode flag keep their values.
            try
            {
                //Disable next button
                IsEnableNextButton = false;
                //Enable textbox
                IsTextBoxEnable = true;
                //Set Next Button Url for Interactivity
                NextButtonUrl = "../Images/NextDisabled.png";
                //Set backend property to false
                MainWindowViewModel.Instance.IsLicenseActivated = false;
                //Set UI to Bootstrap UI
                MainWindowViewModel.Instance.Content = new BootStrapperViewModel();
            }
            catch (Exception ex)
            {
                _message = string.Format("An error occurred while moving back from ActivateLicense screen. Error:'{0}'", ex.Message);
                ShowError(_message);
            }
        }


        /// <summary>
        /// This function will called when user clicks GoNext Next button.
        /// </summary>
        /// <param name="parameter"></param>
        private void GoNext(object parameter)
        {
        }

        #endregion Private Methods
    }
}
