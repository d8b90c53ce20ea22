/*
 * Registers the replicator service to start automatically after the transport service, running as
 * LocalSystem by default. At install time it looks up the account of the SharePoint administration
 * application pool. Unless that account is an NT AUTHORITY one, it shows PasswordForm prefilled
 * with the account, and on OK it switches the service to that user before the base installer
 * registers it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Windows.Forms;

using Microsoft.SharePoint.Administration;

using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Service
{
	[RunInstaller(true)]
	public class ReplicatorServiceInstaller : System.Configuration.Install.Installer
	{
        private const string INSTALLER = "Installer";
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
		private ServiceInstallerEx serviceInstaller;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ReplicatorServiceInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller = new ServiceInstallerEx();
			// 
			// serviceProcessInstaller
			// 
			this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller.Password = null;
			this.serviceProcessInstaller.Username = null;
			this.serviceInstaller.DisplayName = "Brabefen Replicator Service";
			// 
			// serviceInstaller
			// 
			this.serviceInstaller.ServiceName = "Brabefen Replicator Service";
			this.serviceInstaller.ServicesDependedOn = new string [] {"Brabefen Replicator Transport Service"};
			this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller,
																					  this.serviceInstaller});
		}
		#endregion

		public override void Install(IDictionary stateSaver)
		{
            string userName = string.Empty;

            try
            {
                using (SPGlobalAdmin Admin = new SPGlobalAdmin())
                {
                    string adminPool = Admin.AdminPortApplicationPoolId;
                    foreach (DictionaryEntry d in Admin.ApplicationPools)
                    {
                        // The account comes from the entry whose key equals the admin pool id; if
                        // no key matches, userName stays empty.
                        if (adminPool == (string)d.Key)
                        {
                            userName = (string)d.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
			{
				// After a failure userName stays empty, so the dialog below opens with an editable
				// name box.
				Brabefen.Replicator.ReplicatorException.LogException(
                    ex,
					"Replicator Service Install",
					"Unable to determine app pool credentials.",
					Brabefen.Replicator.ReplicatorException.Level.Error);
			}
			if (userName.IndexOf("NT AUTHORITY") == -1)
			{
				PasswordForm pwForm = new PasswordForm();
				// A bare name is qualified with the installer's own domain, so "svc" becomes
				// "DOMAIN\svc"; an empty or already qualified name is left as it is.
				if (userName.Length > 0 && userName.IndexOf('\\') == -1)
				{
					userName = Environment.UserDomainName + '\\' + userName;
				}
				pwForm.UserName = userName;
				// On Cancel, the LocalSystem account set in InitializeComponent is kept.
				if (pwForm.ShowDialog() == DialogResult.OK)
				{
					serviceProcessInstaller.Account = ServiceAccount.User;
					serviceProcessInstaller.Password = pwForm.Password;
					serviceProcessInstaller.Username = pwForm.UserName;
				}
			}
			base.Install (stateSaver);
		}

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // Any exception from the base uninstall is swallowed, so Uninstall itself never
                // throws.
                base.Uninstall(savedState);
            }
            catch { }
        }
	}
}
