using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// The logo shown on its own thread while the wizard starts.
    /// </summary>
    public class SplashScreen : Form
    {
        public SplashScreen()
        {
            PictureBox logo = new PictureBox();
            logo.Dock = DockStyle.Fill;
            logo.SizeMode = PictureBoxSizeMode.CenterImage;
            logo.Image = Properties.Resources.brabefen_logo;
            this.Controls.Add(logo);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.BackColor = Color.White;
            this.ClientSize = new Size(320, 100);
        }

        /// <summary>
        /// Shows the splash screen and handles its messages until it is closed. The messages are
        /// taken in turns (DoEvents) rather than by a message loop of its own, so the wizard's
        /// thread can make its windows meanwhile (Mono's X11 windowing serves one loop at a time).
        /// </summary>
        public void ShowSplashScreen()
        {
            this.Show();
            while (this.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Closes the splash screen; invoked on its thread.
        /// </summary>
        public void CloseSplashScreen(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
