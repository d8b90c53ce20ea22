/*
 * Runs an installer or opens a document on a background worker while a modal progress dialog is
 * shown. SetupBackgroundWorker stores the file name and flags on a worker, wires three handlers
 * and starts it. DoWork launches the process and, for installers, polls until its window appears,
 * reporting a rising percentage. ProgressChanged moves the bar; at 100 it hides the main window
 * for installers and closes the dialog. RunWorkerCompleted shows the main window again for setup
 * launches and closes the dialog if it is still open.
 */
using BootStrapper.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BootStrapper
{
    public class BootStrapperExecutionCode
    {
        #region Private Variables

        /// <summary>
        /// Static, so every instance shares it and each call to SetupBackgroundWorker replaces it.
        /// </summary>
        private static BackgroundWorkerExt _bw;

        #endregion Private Variables

        #region Public Methods

        /// <summary>
        /// Deletes a file of the given name from the user's temp folder. It returns false if any
        /// step throws, and true otherwise, including when no such file exists. Opening the file
        /// with FileShare.None throws while another process still holds it, which sends control to
        /// the catch.
        /// </summary>
        public bool Cleanup(string installerFile)
        {
            try
            {
                string tempPath = Path.GetTempPath();
                var file = Path.Combine(tempPath, installerFile);

                if (File.Exists(file))
                {
                    var stream = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    stream.Close();
                    stream.Dispose();

                    File.Delete(file);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        #endregion Public Methods

        private ProgressForm _progressForm;

        /// <summary>
        /// Blocks the caller, because ShowDialog returns only after a handler closes the progress
        /// form. The worker starts before the form is created. Its progress callbacks are posted to
        /// the calling UI thread, so they run only once ShowDialog is pumping messages, by which
        /// time _progressForm is set.
        /// </summary>
        public void SetupBackgroundWorker(string fileName, bool isSetupLaunch, string fullFilePath = null)
        {
            _bw = new BackgroundWorkerExt { WorkerReportsProgress = true, WorkerSupportsCancellation = true, FileName = fileName, FullFilePath = fullFilePath, IsSetupLaunch = isSetupLaunch };
            _bw.DoWork += bw_DoWork;
            _bw.ProgressChanged += bw_ProgressChanged;
            _bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            _bw.RunWorkerAsync("Do Install");
            _progressForm = new ProgressForm();
            _progressForm.ShowDialog();
        }

        /// <summary>
        /// Picks a launch mode from the file extension: .exe runs directly, .msi runs through
        /// msiexec with /i and the quoted path, and anything else is a document in the
        /// Documentation subfolder opened through the shell. The checks are case-sensitive, so a
        /// name ending in .EXE is treated as a document. A missing file throws
        /// FileNotFoundException, which the worker passes to RunWorkerCompleted as e.Error.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            int progressCounter = 1;

            var worker = (BackgroundWorkerExt)sender;
            _bw.ReportProgress(progressCounter);

            string assemblyFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            _bw.ReportProgress(progressCounter);

            bool doChecks;
            Process startedProcess = null;
            string mostRecentInstallerFile;

            if (worker.FileName.EndsWith(".exe"))
            {
                var installerSetup = assemblyFilePath + "\\" + worker.FileName;

                if (!File.Exists(installerSetup))
                {
                    throw new FileNotFoundException(string.Format("'{0}' file not found", installerSetup));
                }

                doChecks = true;
                // Standard streams are redirected so the output can be read once the window check
                // ends. Redirection requires UseShellExecute to be false.
                startedProcess = new Process { StartInfo = new ProcessStartInfo { WindowStyle = ProcessWindowStyle.Normal, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false, FileName = installerSetup } };
            }
            else if (worker.FileName.EndsWith(".msi"))
            {
                var installerSetup = assemblyFilePath + "\\" + worker.FileName;

                if (!File.Exists(installerSetup))
                {
                    throw new FileNotFoundException(string.Format("'{0}' file not found", installerSetup));
                }

                doChecks = true;
                startedProcess = new Process { StartInfo = new ProcessStartInfo { WindowStyle = ProcessWindowStyle.Normal, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false, FileName = "MSIEXEC.EXE", Arguments = "/i \"" + installerSetup + "\"" } };
            }
            else
            {
                string installerGuide = assemblyFilePath + "\\Documentation\\" + worker.FileName;

                if (!File.Exists(installerGuide))
                {
                    throw new FileNotFoundException(string.Format("'{0}' file not found", installerGuide));
                }
                doChecks = false;
                // Shell execution lets the file's associated program open it, and redirection must
                // be off in that mode. doChecks false skips both the window wait and the output
                // read.
                startedProcess = new Process { StartInfo = new ProcessStartInfo { WindowStyle = ProcessWindowStyle.Normal, CreateNoWindow = true, RedirectStandardError = false, RedirectStandardOutput = false, RedirectStandardInput = false, UseShellExecute = true, FileName = installerGuide } };
            }

            // if file is installer then wait until its window appears
            startedProcess.Start();
            // Polls every 100 ms until the process has a main window or has exited. The counter
            // rises by one per poll and is reported only while below 100, so the bar tops out at
            // 99. For example, after 50 polls, about five seconds, it shows 51.
            if (doChecks)
            {
                int procId = startedProcess.Id;
                var monitorProcess = true;
                do
                {
                    var filteredProcess = Process.GetProcesses().Where(p => p.MainWindowHandle != IntPtr.Zero && p.Id == procId);
                    if (filteredProcess.Count() == 1 || startedProcess.HasExited)
                    {
                        //Exit outer loop to resume actions and process installer results
                        monitorProcess = false;
                    }
                    progressCounter++;
                    System.Threading.Thread.Sleep(100);
                    // to disable animation effect for the progress bar when progress is 100%
                    if (progressCounter < 100)
                    {
                        _bw.ReportProgress(progressCounter);
                    }

                } while (monitorProcess);
            }
            #region Update Progress Value based on tool installation process

            _bw.ReportProgress(100);

            #endregion

            // ReadToEnd blocks until the installer closes its output stream. The trimmed text
            // becomes e.Result, and documents yield an empty string.
            mostRecentInstallerFile = doChecks ? startedProcess.StandardOutput.ReadToEnd().Trim() : "";

            e.Result = mostRecentInstallerFile;
        }

        /// <summary>
        /// At 100 the main window is hidden, but only for .exe and .msi launches. Setting
        /// DialogResult and closing the form ends ShowDialog. Nulling _progressForm keeps
        /// RunWorkerCompleted from closing it a second time.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var worker = (BackgroundWorkerExt)sender;
            _progressForm.SetPercent(e.ProgressPercentage);

            if (e.ProgressPercentage.Equals(100))
            {
                if (worker.FileName.EndsWith(".exe") || worker.FileName.EndsWith(".msi"))
                {
                    HideShowForm(false);
                }
                //close the progress form
                if (_progressForm != null)
                {
                    _progressForm.DialogResult = true;
                    _progressForm.Close();
                    _progressForm = null;
                }
            }
        }

        /// <summary>
        /// Runs after DoWork returns, which for installers is after the output read. Setup launches
        /// bring the main window back. The dialog is closed here only if DoWork threw before
        /// reporting 100. A worker error is rethrown on the UI thread.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var worker = (BackgroundWorkerExt)sender;
            if (worker.IsSetupLaunch)
            {
                HideShowForm(true);
            }

            //close the progress form
            if (_progressForm != null)
            {
                _progressForm.DialogResult = true;
                _progressForm.Close();
                _progressForm = null;
            }
            if ((e.Cancelled == true))
            {
                Trace.WriteLine("You canceled!");
            }
            else if (!(e.Error == null))
            {
                //error message
                Trace.WriteLine(string.Format("Error: {0}", e.Error.Message));
                throw e.Error;
            }
            else
            {
                //success
                Trace.WriteLine(string.Format("Complete: {0}", e.Result));
            }
        }

        /// <summary>
        /// Carries the per-run inputs from SetupBackgroundWorker to the handlers, which read them
        /// by casting sender.
        /// </summary>
        private class BackgroundWorkerExt : BackgroundWorker
        {
            public string FileName { get; set; }

            public string FullFilePath { get; set; }

            public bool IsSetupLaunch { get; set; }
        }

        /// <summary>
        /// Acts on the window registered in MainWindowViewModel.Instance.Bootstrapper. Showing the
        /// window also gives it focus.
        /// </summary>
        private void HideShowForm(bool show)
        {
            if (show)
            {
                MainWindowViewModel.Instance.Bootstrapper.Show();
                MainWindowViewModel.Instance.Bootstrapper.Focus();
            }
            else
            {
                MainWindowViewModel.Instance.Bootstrapper.Hide();
            }
        }
    }
}
