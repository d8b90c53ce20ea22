using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Lorvevex.InstallationWizard;
using Xunit;

namespace Lorvevex.InstallationWizard.Tests
{
    public class InstallationWizardTests
    {
        /// <summary>The local account the silent run signs in with (made here, as root, if missing).</summary>
        private const string AccountName = "lorvevexwizard";
        private const string AccountPassword = "Wizard-Pass1";

        /// <summary>
        /// The silent start, as the program runs under Mono: signed in, the licence key is sent to
        /// the licence server (the stand-in, which refuses every key), and the run ends there as a
        /// failed run, before any service, setting or solution is installed.
        /// </summary>
        [Fact]
        public void SilentInstallStopsAtTheRefusedLicence()
        {
            Process xvfb = StartDisplay();
            bool madeAccount = MakeAccount();
            Thread licenceServer = new Thread(() => LicenseService.RefusingLicenseService.Main(new[] { "http://127.0.0.1:8091/license/" }));
            licenceServer.IsBackground = true;
            licenceServer.Start();

            string output;
            int exitCode;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("mono", "Lorvevex.InstallationWizard.exe -silent -user " + AccountName + " -password " + AccountPassword + " -licensekey 12345-ABCDE-12345-ABCDE-12345");
                start.WorkingDirectory = Path.GetDirectoryName(typeof(ConfigWizard).Assembly.Location);
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                // A SharePoint 12 farm: later versions take the replicator from the version-specific
                // assembly Brabefen.Replicator.WSS40, which no part builds.
                start.EnvironmentVariables["SPSTUB_BUILDVERSION"] = "12.0.4518.1016";
                using (Process wizard = Process.Start(start))
                {
                    output = wizard.StandardOutput.ReadToEnd();
                    wizard.WaitForExit();
                    exitCode = wizard.ExitCode;
                }
            }
            finally
            {
                if (madeAccount)
                {
                    Run("userdel", AccountName);
                }
                StopDisplay(xvfb);
            }

            Assert.Contains("License key is invalid.", output);
            Assert.DoesNotContain("Begin installation of Replicator services.", output);
            Assert.Equal(1, exitCode);
        }

        /// <summary>
        /// The wizard's own run, on its worker behind the progress page: a password the account
        /// doesn't have stops it at the sign-in, and the run ends as failed, not complete.
        /// </summary>
        [Fact]
        public void ConfigurationWithAWrongPasswordEndsAsFailed()
        {
            Process xvfb = StartDisplay();
            bool madeAccount = MakeAccount();
            try
            {
                ConfigWizard wizard = new ConfigWizard(new[] { "-silent", "-user", AccountName, "-password", "Wrong-Pass1" });
                wizard.LoadUserProvidedSettings();
                wizard.InstallAndDeploy(true);
                FieldInfo installing = typeof(ConfigWizard).GetField("installing", BindingFlags.Instance | BindingFlags.NonPublic);
                for (int waited = 0; (bool)installing.GetValue(wizard) && waited < 30000; waited += 50)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }

                Assert.False((bool)installing.GetValue(wizard), "the run did not end");
                Control finished = (Control)typeof(ConfigWizard).GetField("finishedLabel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wizard);
                Assert.NotEqual("Configuration complete!", finished.Text);
            }
            finally
            {
                if (madeAccount)
                {
                    Run("userdel", AccountName);
                }
                StopDisplay(xvfb);
            }
        }

        /// <summary>
        /// The command line takes only the options it knows and the two filters; anything else is
        /// refused with the usage, before any window is made.
        /// </summary>
        [Fact]
        public void ParseArgsRefusesUnknownOptionsAndFilters()
        {
            ArgumentException unknown = Assert.Throws<ArgumentException>(() => ConfigWizard.ParseArgs(new[] { "-silent", "-licencekey", "X" }, new Dictionary<string, string>()));
            Assert.Contains("-licencekey", unknown.Message);
            Assert.Throws<ArgumentException>(() => ConfigWizard.ParseArgs(new[] { "-filter", "upgrade" }, new Dictionary<string, string>()));

            Dictionary<string, string> args = new Dictionary<string, string>();
            Assert.False(ConfigWizard.ParseArgs(new[] { "-User", "DOMAIN\\farm", "-resetpassword" }, args));
            Assert.Equal("DOMAIN\\farm", args["user"]);
            Assert.Equal("true", args["resetpassword"]);
            Assert.Equal("install", args["filter"]);
        }

        /// <summary>
        /// Mono's WinForms needs an X display: without one, Xvfb is started on a display of its own,
        /// which the wizard started from here inherits.
        /// </summary>
        private static Process StartDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return null;
            }
            int number = 100 + Process.GetCurrentProcess().Id % 800;
            string display = ":" + number;
            Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", display + " -nolisten tcp") { UseShellExecute = false });
            // The display is up once its socket is there (a busy machine may take a while).
            for (int waited = 0; waited < 30000 && !File.Exists("/tmp/.X11-unix/X" + number); waited += 100)
            {
                Thread.Sleep(100);
            }
            Environment.SetEnvironmentVariable("DISPLAY", display);
            return xvfb;
        }

        /// <summary>Stops the display StartDisplay started, if any, so that the next test starts its own.</summary>
        private static void StopDisplay(Process xvfb)
        {
            if (xvfb != null)
            {
                xvfb.Kill();
                Environment.SetEnvironmentVariable("DISPLAY", null);
            }
        }

        /// <summary>
        /// Makes the local account the sign-in stand-in checks, unless it is there; true when made.
        /// </summary>
        private static bool MakeAccount()
        {
            if (Run("id", AccountName) == 0)
            {
                return false;
            }
            Assert.Equal(0, Run("useradd", "-M -N -s /usr/sbin/nologin " + AccountName));
            Process chpasswd = Process.Start(new ProcessStartInfo("chpasswd") { UseShellExecute = false, RedirectStandardInput = true });
            chpasswd.StandardInput.WriteLine(AccountName + ":" + AccountPassword);
            chpasswd.StandardInput.Close();
            chpasswd.WaitForExit();
            Assert.Equal(0, chpasswd.ExitCode);
            return true;
        }

        private static int Run(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
