using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using DevExpress.XtraEditors;
using Brabefen.Replicator;
using System.Security;
using Lorvevex.Replicator;
using System.Runtime.InteropServices;
using ReplicatorTelemetry = Brabefen.Diagnostics.Telemetry;

namespace Lorvevex.InstallationWizard
{
    static class Program
    {
        // P/Invoke constants
        private const int ATTACH_PARENT_PROCESS = -1;

        // Import AttachConsole to be able to use the Console if being accessed through PowerShell
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        [System.Security.SecurityCritical]
        static void Main(string[] args)
        {
            // Attach to the parent console if run through PowerShell.
            AttachConsole(ATTACH_PARENT_PROCESS);

            // Must run before any window is created; ParseArgs can start console output and may
            // raise an ArgumentException.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // StartConsoleOutput is initiated in ParseArgs
                bool result = ConfigWizard.ParseArgs(args, new Dictionary<String, String>());

                // A true result selects the unattended path, which drives the wizard without ever
                // calling Application.Run.
                if (result)
                {
                    // Start the "silent installer" configuration wizard
                    ConfigWizard wiz = new ConfigWizard(args);

                    // Stop execution if there is an error starting up
                    if (!wiz.ErrorOccurred)
                    {
                        // The database upgrade runs before LoadFormData so the form is filled from
                        // the current schema.
                        if (wiz.ConfigHelper.ReplicatorDatabaseUpgradeRequired())
                        {
                            wiz.UpgradeDatabases();
                        }

                        // Load form data from the help class
                        wiz.ConfigHelper.LoadFormData(wiz);
                        // User-provided settings are applied after LoadFormData so that
                        // command-line values override what was loaded.
                        wiz.LoadUserProvidedSettings();

                        wiz.InstallAndDeploy(false);
                    }
                    else
                    {
                        // Unattended runs report to the attached console only; nothing goes to the
                        // event log here.
                        System.Console.WriteLine("Error starting Brabefen Replicator Configuration Wizard. Ensure the SQL Server Service is running and the current user has permission to access it.");
                    }
                }
                else
                {
                    // Start a standard configuration wizard
                    try
                    {
                        // Create, and start the thread to display the splash screen.
                        SplashScreen SplashScrn = new SplashScreen();
                        // The splash screen gets its own thread so it can paint while the wizard
                        // constructor blocks this one.
                        Thread SplashScreenThread = new Thread(new ThreadStart(SplashScrn.ShowSplashScreen));
                        SplashScreenThread.Start();

                        //Ensures SplashScreenForm is showing.
                        System.IntPtr ForceCreation = SplashScrn.Handle;

                        //Used to record the minimum amount of time the Splash screen should be visible
                        DateTime StartTime = DateTime.Now;

                        //Start the conifguration wizard.
                        ConfigWizard wiz = new ConfigWizard(args);

                        //Set the minimum amount of time the splash screen should be visible.
                        TimeSpan Duration = new TimeSpan(0, 0, 3);

                        //Loop until the minimum has elapsed.

                        while (DateTime.Now.Subtract(StartTime) < Duration)
                        {
                            //Yield the UI thread to the splash screen.
                            System.Threading.Thread.Sleep(500);
                        }

                        //Close the splash screen.
                        SplashScrn.Invoke(new EventHandler(SplashScrn.CloseSplashScreen));

                        // Application.Run returns only when the wizard closes, so telemetry
                        // teardown below waits for the user.
                        Application.Run(wiz);
                    }
                    catch (PlatformNotSupportedException e)
                    {
                        // The exception message is shown as is, because it already holds the
                        // reason the platform is unsupported.
                        DevExpress.XtraEditors.XtraMessageBox.Show(e.Message, "Configuration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        Application.Exit();
                    }
                    catch (SecurityException)
                    {
                        // A SecurityException from the constructor is reported as missing local
                        // administrator rights.
                        string Reason = "The current user does not have the required permissions to run the Replicator Configuration Wizard. The user must be a local administrator.";

                        DevExpress.XtraEditors.XtraMessageBox.Show(Reason, "Configuration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        Application.Exit();
                    }
                    catch (ReplicatorException ex)
                    {
                        // ReplicatorException and all other exceptions are handled the same way:
                        // full details to the event log, a short message to the user.
                        EventLogHelper logger = new EventLogHelper();
                        logger.LogError(ex.ToString());
                        string Reason = "There has been an error when loading the Replicator Configuration Wizard.  See the event log for more details.";
                        DevExpress.XtraEditors.XtraMessageBox.Show(Reason, "Configuration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        Application.Exit();
                    }
                    catch (Exception ex)
                    {
                        EventLogHelper logger = new EventLogHelper();
                        logger.LogError(ex.ToString());
                        string Reason = "There has been an error when loading the Replicator Configuration Wizard.  See the event log for more details.";
                        DevExpress.XtraEditors.XtraMessageBox.Show(Reason, "Configuration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        Application.Exit();
                    }
                }

                // Reached on both paths, but skipped when ArgumentException escapes ParseArgs.
                ReplicatorTelemetry.TearDown();
            }
            catch (ArgumentException e)
            {
                // Bad arguments print only the message and end the process without showing the
                // wizard.
                System.Console.WriteLine(e.Message);
            }
        }
    }
}
