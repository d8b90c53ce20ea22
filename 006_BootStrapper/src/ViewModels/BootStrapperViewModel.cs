/*
 * Backs the main start screen. Two commands open bundled guide documents, and one launches the
 * setup executable found beside the application. Each goes through the BootStrapperExecutionCode
 * instance created in the constructor. Each handler catches exceptions from the launch and shows
 * them in a message box captioned with the product name. A private helper reports whether a
 * registry key under the .NETFramework AssemblyFolders path exists.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace BootStrapper.ViewModels
{
    /// <summary>
    /// Bootstrapper View Model which contains all the business logic for bootstrapper screen.
    /// </summary>
    public class BootStrapperViewModel : ViewModelBase
    {
        #region Private Fields

        private ICommand _readQuickStartGuideCommand;

        private ICommand _readEvalGuideCommand;
        private ICommand _installCommand;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Initializes BootStrapper view model class with default property settings.
        /// </summary>

        public BootStrapperViewModel()
        {
            // Each view model gets its own helper, but the worker the helper creates is held in a
            // static field, so runs from different instances replace one another.
            ExecutionDetail = new BootStrapperExecutionCode();
        }

        #endregion Constructors

        #region Public Properties

        public BootStrapperExecutionCode ExecutionDetail { get; set; }

        /// <summary>
        /// Handler to Quick Start Guide Link.
        /// </summary>
        public ICommand ReadQuickStartGuideCommand
        {
            // Created lazily on first read and reused afterwards unless the setter replaces it.
            get
            {
                if (_readQuickStartGuideCommand == null)
                {
                    _readQuickStartGuideCommand = new DelegateCommand(LoadReadQuickStartGuide);
                }
                return _readQuickStartGuideCommand;
            }
            set
            {
                _readQuickStartGuideCommand = value;
            }
        }

        /// <summary>
        /// Handler to Evaluation Guide Link.
        /// </summary>
        public ICommand ReadEvalGuideCommand
        {
            get
            {
                if (_readEvalGuideCommand == null)
                {
                    _readEvalGuideCommand = new DelegateCommand(LoadReadEvalGuide);
                }
                return _readEvalGuideCommand;
            }
            set
            {
                _readEvalGuideCommand = value;
            }
        }

        /// <summary>
        /// Handler to Install Command.
        /// </summary>
        public ICommand InstallCommand
        {
            get
            {
                if (_installCommand == null)
                {
                    _installCommand = new DelegateCommand(LaunchSetup);
                }
                return _installCommand;
            }
            set
            {
                _installCommand = value;
            }
        }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Show the Quick Start Guide.
        /// </summary>
        /// <param name="parameter"></param>
        public void LoadReadQuickStartGuide(object parameter)
        {
            // A name without .exe or .msi takes the document branch. That branch looks in the
            // Documentation subfolder beside the executable and opens the file through the shell.
            // Passing false keeps the completion handler from reshowing the main window, which is
            // never hidden for documents.
            var fileName = "Brabefen Replicator Quick Start Guide.mht";
            try
            {
                ExecutionDetail.SetupBackgroundWorker(fileName, false);
            }
            catch (Win32Exception)
            {
                MessageBox.Show("There was a problem while trying to open this document.", Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception : " + ex.Message, Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Show the Evaluatin Guide.
        /// </summary>
        /// <param name="parameter"></param>
        public void LoadReadEvalGuide(object parameter)
        {
            // Follows the same path as the quick start guide, differing only in the file name.
            var fileName = "Brabefen Replicator Evaluation Guide.mht";
            try
            {
                ExecutionDetail.SetupBackgroundWorker(fileName, false);
            }
            catch (Win32Exception)
            {
                MessageBox.Show("There was a problem while trying to open this document.", Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception : " + ex.Message, Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Install the product.
        /// </summary>
        /// <param name="parameter"></param>
        public void LaunchSetup(object parameter)
        {
            // Searches the application's own folder for an executable matching the pattern and
            // takes the first match. If none match, setupName stays empty and the worker's
            // document branch fails its existence check.
            string[] default32bitFiles = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Brabefen Replicator for SharePoint*.exe");
            var setupName = string.Empty;
            if (default32bitFiles.Length > 0)
            {
                setupName = Path.GetFileName(default32bitFiles[0]);
            }

            try
            {
                // true marks a setup launch. The main window is hidden once the installer's window
                // appears and shown again when the worker completes.
                ExecutionDetail.SetupBackgroundWorker(setupName, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception : " + ex.Message, Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Returns true only when the registry key opens. A missing key returns false, and any
        /// exception shows a message box and also returns false. In a 64-bit process (IntPtr.Size
        /// is 8) the path is built under
        /// SOFTWARE\Wow6432Node\Microsoft\.NETFramework\AssemblyFolders\; otherwise it is built
        /// without Wow6432Node.
        /// </summary>
        private bool IsSharePointInstalled()
        {
            try
            {
                var is64Bit = IntPtr.Size == 8;
                var softwareKey = string.Format(@"SOFTWARE\{0}Microsoft\", is64Bit ? @"Wow6432Node\" : "");
                var sPIdentifyKey = (string.Format(@"{0}.NETFramework\AssemblyFolders\SharePoint", softwareKey));


                // The using block disposes the opened key before the method returns.
                using (RegistryKey sPIdentifyregistry = Registry.LocalMachine.OpenSubKey(sPIdentifyKey))
                {
                    if (sPIdentifyregistry != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("An error occurred while verifying SharePoint installation in the machine. Error : '{0}'", ex.Message),
                    Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }
        #endregion Private Methods
    }
}
