/*
 * Modal dialog that collects and confirms a password for a user name. The caller sets UserName,
 * shows the dialog, and on an OK result reads UserName and Password. The dialog returns OK only
 * after both password boxes match and a logon with those credentials succeeds; otherwise it stays
 * open or ends as Cancel.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Service
{
	public class PasswordForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtPasswordRetry;

        /// <summary>
        /// Initializes the <see cref="PasswordForm"/> object.
        /// </summary>
		public PasswordForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            btnCancel = new Button();
            btnOK = new Button();
            txtPassword = new TextBox();
            txtPasswordRetry = new TextBox();
            txtUsername = new TextBox();
            label2 = new Label();
            label1 = new Label();
            label3 = new Label();
            SuspendLayout();
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(208, 88);
            btnCancel.Name = "btnCancel";
            btnCancel.TabIndex = 3;
            btnCancel.Text = ResourceText.GetString("CANCEL");
            // 
            // btnOK
            // 
            btnOK.Location = new Point(128, 88);
            btnOK.Name = "btnOK";
            btnOK.TabIndex = 2;
            btnOK.Text = ResourceText.GetString("OK");
            btnOK.Click += new EventHandler(btnOK_Click);
            // 
            // txtPassword
            // 
            txtPassword.Location = new Point(104, 32);
            txtPassword.Name = "txtPassword";
            txtPassword.PasswordChar = '*';
            txtPassword.Size = new Size(184, 20);
            txtPassword.TabIndex = 0;
            txtPassword.Text = "";
            txtPassword.Enter += new EventHandler(txtPassword_Enter);
            // 
            // txtPasswordRetry
            // 
            txtPasswordRetry.Location = new Point(104, 56);
            txtPasswordRetry.Name = "txtPasswordRetry";
            txtPasswordRetry.PasswordChar = '*';
            txtPasswordRetry.Size = new Size(184, 20);
            txtPasswordRetry.TabIndex = 1;
            txtPasswordRetry.Text = "";
            txtPasswordRetry.Enter += new EventHandler(txtPasswordRetry_Enter);
            // 
            // txtUsername
            // 
            txtUsername.Enabled = false;
            txtUsername.Location = new Point(104, 8);
            txtUsername.Name = "txtUsername";
            txtUsername.Size = new Size(184, 20);
            txtUsername.TabIndex = 0;
            txtUsername.Text = "";
            // 
            // label2
            // 
            label2.Location = new Point(8, 8);
            label2.Name = "label2";
            label2.TabIndex = 4;
            label2.Text = ResourceText.GetString("USER_NAME_SPACE");
            // 
            // label1
            // 
            label1.Location = new Point(8, 32);
            label1.Name = "label1";
            label1.TabIndex = 4;
            label1.Text = ResourceText.GetString("PASSWORD");
            // 
            // label3
            // 
            label3.Location = new Point(8, 56);
            label3.Name = "label3";
            label3.TabIndex = 4;
            label3.Text = ResourceText.GetString("RETYPE_PASSWORD");
            // 
            // PasswordForm
            // 
            AcceptButton = btnOK;
            AutoScaleBaseSize = new Size(5, 13);
            CancelButton = btnCancel;
            ClientSize = new Size(292, 120);
            Controls.Add(txtUsername);
            Controls.Add(txtPasswordRetry);
            Controls.Add(txtPassword);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(label3);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PasswordForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = ResourceText.GetString("REP_SERVICE_CREDENTIALS");
            TopMost = true;
            ResumeLayout(false);
		}

        private void btnOK_Click(object sender, EventArgs e)
        {
            // This is an ordinal text comparison, so two empty boxes count as a match and go on to
            // the logon attempt.
            if (txtPassword.Text != txtPasswordRetry.Text)
            {
                // Passwords do not match
                DialogResult = DialogResult.None;
                // Resetting DialogResult to None keeps the modal loop running while the user
                // retypes.
                MessageBox.Show(ResourceText.GetString("PASS_WAS_NOT_CORRECTLY_CONFIRMED", Environment.NewLine),
                                ResourceText.GetString("PASSWORD_MISMATCH"),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                // Success means only that Logon returned without an exception. Any exception is
                // reported as an incorrect password, and the form stays open because btnOK has no
                // DialogResult of its own.
                Impersonator Impersonator = new Impersonator(UserName, Password);
                Impersonator.Logon();
                DialogResult = DialogResult.OK;
            }
            catch
            {
                MessageBox.Show(ResourceText.GetString("PASSWORD_IS_INCORRECT_PLZ_VERIFY_AND_TRY_AGAIN", Environment.NewLine),
                                    ResourceText.GetString("PASSWORD_INCORRECT"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
		public string UserName
		{
			get
			{
				return txtUsername.Text;
			}
			set
			{
				txtUsername.Text = value;
				// The box starts disabled, so a non-empty name is shown read-only, while an empty
				// name enables the box for typing. The value must not be null because its Length
				// is read.
				if (value.Length == 0)
				{
					txtUsername.Enabled = true;
				}
			}
		}
		public string Password
		{
			get
			{
				return txtPassword.Text;
			}
		}

		private void txtPassword_Enter(object sender, System.EventArgs e)
		{
            // Selecting the whole entry on focus makes new typing replace the earlier attempt.
            txtPassword.SelectAll();
		}

		private void txtPasswordRetry_Enter(object sender, System.EventArgs e)
		{
            txtPasswordRetry.SelectAll();
		}

	}
}
