/*
 * Lets an administrator create or edit one replication connection of the current publish server on
 * a SharePoint administration page, and test it. RepServer resolves the connection being edited
 * from view state or the query string, or creates a new one. loadPage fills the form from it,
 * using the transport-specific set and load methods for BITS, SFTP, Offline and Gateway. savePage
 * copies the form back onto it and, when saving, stores it, rebuilds its first transport
 * configuration through generateTransport, and syncs its replication group membership. A failed
 * remote test comes back as a RemoteTestFailed error, which opens a confirm box; on OK, the next
 * postback saves again with forceAddServer set and skips the remote test. Stored secrets are shown
 * as PasswordMask and are written back only when the box holds something other than a mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Web;
using System.Web.Security;
using System.Web.Services.Protocols;
using System.Web.UI;
using System.Web.UI.WebControls;
using Brabefen;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
	/// <summary>
	/// Extends ReplicatorPage by overriding Page_Load, configureResources, loadPage and savePage,
	/// each of which calls the base version first. The server object is cached in _server for the
	/// whole request. The selected connection ID and sort directions are carried between postbacks
	/// in view state.
	/// </summary>
	public class ConfigConnection : ReplicatorPage
	{
		#region - Member Variables -

		/// <summary>
		/// Set only in Page_Load after the user confirms the add-anyway box. While it is true,
		/// savePage stores the server without a remote test and does not rethrow a save failure as
		/// RemoteTestFailed.
		/// </summary>
		private bool forceAddServer;
	    private const int MAX_SFTP_PRIVATE_KEY_LENGTH = 10000; //Character limit
	    private const int MAX_SFTP_PUBLIC_KEY_LENGTH = 1000; //Character limit
		/// <summary>
		/// Backing field for RepServer. Page_Load may set it before RepServer is first read, so
		/// that a forced save targets the server found by name.
		/// </summary>
		private Server _server;

		#endregion - Member Variables -

		#region - Controls -

		protected Panel pnlErrorMessage;
		protected Image imgErrors;
		protected Label lblErrorMessage;
		protected ButtonSection ButtonSection1;
		protected Button btnSubmitTop;
		protected InputFormSection InputFormSectionWA;
		protected InputFormSection InputFormSectionGeneralSettings;
		protected InputFormControl InputFormControlName;
		protected InputFormTextBox txtName;
		protected InputFormControl InputFormControlTransport;
		protected DropDownList cbTransport;
		protected InputFormSection InputFormSectionTargetWebApplication;
		protected InputFormControl InputFormControlProtocol;
		protected DropDownList cbProtocol;
		protected InputFormControl InputFormControlDNSName;
		protected InputFormTextBox txtDNSName;
		protected InputFormControl InputFormControlPort;
		protected InputFormTextBox txtPort;
		protected InputFormControl InputFormControlDomain;
		protected InputFormTextBox txtDomain;
		protected InputFormControl InputFormControlUsername;
		protected InputFormTextBox txtUserName;
		protected InputFormControl InputFormControlPassword;
		protected InputFormTextBox txtPassword;
		protected InputFormControl InputFormControlPassPhrase;
		protected InputFormTextBox txtPassPhrase;
		protected InputFormControl InputFormControlIgnoreRemoteCertWarnings;
		protected CheckBox chkIgnoreRemoteCertValidationWarnings;
		protected InputFormControl InputFormControlTestConnection;
		protected Button btnTestConnection;
		protected InputFormSection InputFormSectionSFTPTransportLocalSettings;
		protected InputFormControl InputFormControlSFTPLocalUserName;
		protected InputFormTextBox txtSFTPLocalUserName;
		protected InputFormControl InputFormControlSFTPLocalAuthenticationType;
		protected RadioButton radLocalAuthenticationTypePassword;
		protected RadioButton radLocalAuthenticationTypePubKey;
		protected InputFormControl InputFormControlSFTPLocalPassword;
		protected InputFormTextBox txtSFTPLocalPassword;
		protected InputFormControl InputFormControlSFTPLocalPublicKey;
		protected FileUpload fileUploadLocalPublicKey;
		protected Button btnUploadLocalPublicKey;
		protected InputFormTextBox txtSFTPLocalPublicKey;
		protected InputFormControl InputFormControlSFTPImportPath;
		protected InputFormTextBox txtSFTPImportPath;
		protected InputFormSection InputFormSectionSFTPTransportRemoteSettings;
		protected InputFormControl InputFormControlSFTPHost;
		protected InputFormTextBox txtSFTPHost;
		protected InputFormControl InputFormControlSFTPPort;
		protected InputFormTextBox txtSFTPPort;
		protected InputFormControl InputFormControlSFTPUserName;
		protected InputFormTextBox txtSFTPUserName;
		protected InputFormControl InputFormControlSFTPAuthenticationType;
		protected RadioButton radAuthenticationTypePassword;
		protected RadioButton radAuthenticationTypePubKey;
		protected InputFormControl InputFormControlSFTPPassword;
		protected InputFormTextBox txtSFTPPassword;
		protected InputFormControl InputFormControlSFTPPrivateKey;
		protected FileUpload fileUploadPrivateKey;
		protected Button btnUploadPrivateKey;
		protected InputFormTextBox txtSFTPPrivateKey;
		protected InputFormControl InputFormControlSFTPPassPhrase;
		protected InputFormTextBox txtSFTPPassPhrase;
		protected InputFormControl InputFormControlSFTPPutPath;
		protected InputFormTextBox txtSFTPPutPath;
		protected InputFormControl InputFormControlSftpTestConnection;
		protected Button btnSftpTestConnection;
		protected InputFormSection InputFormSectionPackageStatusUpdateSettings;
		protected InputFormControl InputFormControlEnableLogParsing;
		protected CheckBox chkEnableLogParsing;
		protected InputFormControl InputFormControlLogParsingPath;
		protected InputFormTextBox txtLogParsingPath;
		protected InputFormSection InputFormSectionReplicationGroups;
		protected LinkButton btnAvailGrpSort;
		protected LinkButton btnSelectGrpSort;
		protected ListBox lbAvailableGroups;
		protected Button btnAddGroup;
		protected Button btnRemoveGroup;
		protected ListBox lbSelectedGroups;
		protected InputFormSection InputFormSectionOfflineTransportSettings;
		protected InputFormControl InputFormControlLocalWebAppId;
		protected InputFormTextBox txtLocalWebAppId;
		protected InputFormControl InputFormControlRemoteWebAppId;
		protected InputFormTextBox txtRemoteWebAppId;
		protected InputFormSection InputFormSectionConflictSettings;
		protected InputFormControl InputFormControlChooseConflictSetting;
		protected InputFormRadioButton radSkipEvent;
		protected InputFormRadioButton radApplyEvent;
		protected InputFormRadioButton radGenerateConflict;
		protected InputFormControl InputFormControlChooseConflictSetting2;
		protected CheckBox chkSiteAdmins;
		protected InputFormControl InputFormControlItemUpdater;
		protected CheckBox chkItemUpdater;
		protected InputFormControl InputFormControlItemOwner;
		protected CheckBox chkItemOwner;
		protected InputFormControl InputFormControlSpecificEmailAddress;
		protected CheckBox chkSpecificEmailAddress;
		protected TextBox txtEmailAddresses;
		protected InputFormSection InputFormSectionCompression;
		protected InputFormControl InputFormControlCompression;
		protected RadioButton radCompressionZip;
		protected RadioButton radCompressionNone;
		protected RadioButton radCompressionRDC;
		protected InputFormControl InputFormControlRDCThreshold;
		protected TextBox txtRDCThreshold;
		protected InputFormSection InputFormSectionAdvancedTransportBITS;
		protected InputFormControl InputFormControlBITSMode;
		protected DropDownList cbBITSMode;
		protected InputFormControl InputFormControlKerberos;
		protected CheckBox chkKerberos;
		protected InputFormControl InputFormControlReplicationMode;
		protected RadioButton radOnDemand;
		protected Panel radPollPanel;
		protected RadioButton radPoll;
		protected RadioButton radFirewalled;
		protected InputFormControl InputFormControlSecondaryUrl;
		protected TextBox txtSecondaryUrl;
		protected InputFormControl InputFormControlSecondaryUsername;
		protected InputFormTextBox txtSecondaryUsername;
		protected InputFormControl InputFormControlSecondaryPassword;
		protected InputFormTextBox txtSecondaryPassword;
		protected InputFormControl InputFormControlSecondaryIgnoreRemoteCertWarnings;
		protected CheckBox chkSecondaryIgnoreRemoteCertValidationWarnings;
		protected InputFormControl InputFormControlSecondaryTestConnection;
		protected Button btnSecondaryTestConnection;
		protected InputFormSection InputFormSectionAdvancedGlobalTransport;
		protected InputFormControl InputFormControlRetryCount;
		protected DropDownList lbRetryType;
		protected TextBox txtRetryCount;
		protected InputFormControl InputFormPauseConnectionDisablePause;
		protected RadioButtonList enablePauseConnection;
		protected InputFormControl InputFormControlPauseRetryCount;
		protected TextBox txtPauseRetryCount;
		protected InputFormControl InputFormControlPauseDuration;
		protected TextBox txtPauseDuration;
		protected InputFormControl InputFormControlVerbosity;
		protected DropDownList cbVerbosity;
		protected InputFormSection InputFormSectionAdvancedProcessing;
		protected InputFormControl InputFormControlCaptureEvents;
		protected RadioButton radCaptureEventsOn;
		protected RadioButton radCaptureEventsOff;
		protected InputFormControl InputFormControlEnableOutbound;
		protected RadioButton radPauseContentPackagingOn;
		protected RadioButton radPauseContentPackagingOff;
		protected InputFormControl InputFormControlEnableInbound;
		protected RadioButton radPausePackageTransferOn;
		protected RadioButton radPausePackageTransferOff;
		protected InputFormControl InputFormControlChkPassword;
		protected CheckBox chkEnablePackagePassword;
		protected InputFormControl InputFormControlPackagePassword;
		protected InputFormTextBox txtPackagePassword;
		protected InputFormControl InputFormControlPackageConfirmPassword;
		protected InputFormTextBox txtPackagePasswordRetype;
		protected InputFormSection InputFormSectionPrioritySettings;
		protected InputFormControl InputFormControlPriority;
		protected InputFormTextBox txtPriority;
		protected InputFormControl InputFormControlExpectedSpeed;
		protected InputFormTextBox txtExpectedSpeed;
		protected Label lblSpeedUnitsExpected;
		protected InputFormControl InputFormControlActualSpeed;
		protected InputFormTextBox txtActualSpeed;
		protected Label lblSpeedUnitsActual;
		protected ButtonSection ButtonSection2;
		protected Button btnSubmitBottom;
		/// <summary>
		/// Confirm box used by RedirectConnectionPage. Page_Load reads its answer back from the
		/// posted MsgBoxConfirmation and MessageBoxType fields.
		/// </summary>
		protected msgBox mbConfirm;

		#endregion - Controls -

		#region - Page Events -

		#region - Page_Load -

		/// <summary>
		/// On a postback it first checks whether the user just answered the add-anyway confirm box,
		/// and if so runs the forced save. It then re-syncs control states that depend on other
		/// controls. Its last step on every request puts the password boxes' text back into their
		/// rendered values.
		/// </summary>
		protected override void Page_Load(object sender, EventArgs e)
		{
			base.Page_Load(sender, e);

			if (Page.IsPostBack)
			{
			    // These defaults stand when the fields are absent. Enum.Parse throws on a null
			    // value, the empty catch swallows it, and Invalid/Cancel then fail the confirm
			    // test below.
			    MessageBoxes type = MessageBoxes.Invalid;
			    msgBox.Results result = msgBox.Results.Cancel;

                try
                {
                    type = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), Request.Form["MessageBoxType"]);
                    result = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
                }
                catch { }
					
                // Only an OK answer to the ConfirmAdd box triggers the forced save. Any other box
                // type or answer falls through to the ordinary postback handling.
                if (type == MessageBoxes.ConfirmAdd && result == msgBox.Results.OK)
				{
					this.forceAddServer = true;

					try
					{
						// The server is looked up by the typed name so the forced save updates
						// that record when it is the one this page edits. If no such server
						// exists, or it is another connection, _server is left null and
						// RepServer loads the edited server or creates a new one.
						this._server = this.PublishServer.Servers.GetServerByName(this.txtName.Text);
						// The name match is kept only when it is the server this page edits,
						// identified by the ServerId held in view state. Example: editing server 7
						// and typing its own name keeps server 7. Typing the name of server 9
						// drops the match. If the lookup returns null while view state holds an
						// ID, reading ServerID throws, and the catch below also leaves _server
						// null.
						if (this.ViewState["ServerId"] == null || this._server.ServerID != Convert.ToInt32(this.ViewState["ServerId"]))
						{
							this._server = null;
						}
					}
					catch
					{
						this._server = null;
					}

					// addServer runs savePage(true) with forceAddServer set, so the same data the
					// user was warned about is stored without the remote test.
					this.addServer();
				}

				// The retry-count box is enabled only when the retry type is not the infinite
				// entry. This keeps it consistent after any postback, not only after a change of
				// the dropdown.
				this.txtRetryCount.Enabled = this.lbRetryType.SelectedValue != Lorvevex.Replicator.Server.INFINITERETRYCOUNT.ToString();
			   
               if (chkSpecificEmailAddress.Checked)
				{
					this.txtEmailAddresses.Enabled = true;
				}
				else
				{
					this.txtEmailAddresses.Enabled = false;
				}
			}

           
            // ASP.NET does not render the Text of a password-mode TextBox. Copying Text into the
            // value attribute keeps typed passwords and masks in the boxes across postbacks, so
            // savePage sees them again.
            this.txtPassword.Attributes["Value"] = this.txtPassword.Text;
            this.txtSecondaryPassword.Attributes["Value"] = this.txtSecondaryPassword.Text;
            this.txtPackagePassword.Attributes["Value"] = this.txtPackagePassword.Text;
            this.txtPackagePasswordRetype.Attributes["Value"] = this.txtPackagePasswordRetype.Text;
            this.txtPassPhrase.Attributes["Value"] = this.txtPassPhrase.Text;
		    this.txtSFTPLocalPassword.Attributes["Value"] = this.txtSFTPLocalPassword.Text;
            this.txtSFTPPassword.Attributes["Value"] = this.txtSFTPPassword.Text;

			// Without the poll feature in the license, the poll option is hidden.
			// ServerReplicationMode can then be set to Poll only if radPoll is already checked.
			if (!Replicator.License.IsEnabledFeature(LicenseFeatureType.MODULE_REPLICATOR_POLL) )
				radPollPanel.Visible = false;
		}

		#endregion - Page_Load -

		#endregion - Page Events -

		/// <summary>
		/// Fills labels, titles and descriptions from localized resources by key. The retry
		/// dropdown texts rely on item 0 being the infinite entry and item 1 the specified-count
		/// entry.
		/// </summary>
		protected override void configureResources() {
			base.configureResources();
			this.InputFormSectionWA.Title = this.GetString("WEB_APP");
			this.InputFormSectionWA.Description = this.GetString("SELECT_THE_SOURCE_WEB_APP");
			this.InputFormSectionGeneralSettings.Title = this.GetString("GENERAL_SETTINGS");
			this.InputFormSectionGeneralSettings.Description = this.GetString("CFGCONN_CONN_NAME_DESC");
			this.InputFormControlName.LabelText = this.GetString("REP_SERV_NAME_COLON");
			this.InputFormControlTransport.LabelText = this.GetString("MODREP_TRANSPORTFIELDLABEL");
			this.InputFormSectionReplicationGroups.Title = this.GetString("REPLICATION_GROUPS");
			this.InputFormSectionReplicationGroups.Description = this.GetString("CFGCONN_REP_GRP_DESC");
			this.InputFormSectionTargetWebApplication.Title = this.GetString("MNGREP_SITE");
			this.InputFormSectionTargetWebApplication.Description = this.GetString("CFGCONN_PROTOCOL_DESC");
			this.InputFormControlProtocol.LabelText = this.GetString("SERV_PROTOCOL");
			this.InputFormControlDNSName.LabelText = this.GetString("SERV_ADDR");
			this.InputFormControlPort.LabelText = this.GetString("SERV_PORT");
			this.InputFormControlDomain.LabelText = this.GetString("DOMAIN");
			this.InputFormControlUsername.LabelText = this.GetString("USER_NAME") + ":";
			this.InputFormControlPassword.LabelText = this.GetString("PASSWORD") + ":";
			this.chkIgnoreRemoteCertValidationWarnings.Text = this.GetString("CFGCONN_IGNORE_CERT_WARNING");
			this.btnTestConnection.Text = this.GetString("TEST_SERV_CONNECTIVITY");
			this.InputFormSectionSFTPTransportLocalSettings.Title = this.GetString("SFTP_TRANSPORT_LOCAL_SETTINGS");
			this.InputFormSectionSFTPTransportLocalSettings.Description = this.GetString("CFGCONN_SFTP_TRANSPORT_LOCAL_DESC");
			this.InputFormControlSFTPLocalUserName.LabelText = this.GetString("SFTP_USERNAME");
            this.InputFormControlSFTPLocalAuthenticationType.LabelText = this.GetString("SFTP_AUTHENTICATION_TYPES");
		    this.radLocalAuthenticationTypePubKey.Text = this.GetString("SFTP_AUTHENTICATION_TYPE_PUBLIC_KEY");
		    this.radLocalAuthenticationTypePassword.Text = this.GetString("SFTP_AUTHENTICATION_TYPE_PASSWORD");
			this.InputFormControlSFTPLocalPassword.LabelText = this.GetString("SFTP_PASSWORD");
		    this.InputFormControlSFTPLocalPublicKey.LabelText = this.GetString("SFTP_PUBLIC_KEY");
            this.InputFormControlSFTPImportPath.LabelText = this.GetString("SFTP_IMPORT_PATH");
			this.InputFormSectionSFTPTransportRemoteSettings.Title = this.GetString("SFTP_TRANSPORT_REMOTE_SETTINGS");
			this.InputFormSectionSFTPTransportRemoteSettings.Description = this.GetString("CFGCONN_SFTP_TRANSPORT_REMOTE_DESC");
			this.InputFormControlSFTPHost.LabelText = this.GetString("SFTP_HOST_NAME");
			this.InputFormControlSFTPPort.LabelText = this.GetString("SFTP_PORT");
			this.InputFormControlSFTPUserName.LabelText = this.GetString("SFTP_REMOTE_USERNAME");
            this.InputFormControlSFTPAuthenticationType.LabelText = this.GetString("SFTP_AUTHENTICATION_TYPES");
		    this.radAuthenticationTypePubKey.Text = this.GetString("SFTP_AUTHENTICATION_TYPE_PUBLIC_KEY");
		    this.radAuthenticationTypePassword.Text = this.GetString("SFTP_AUTHENTICATION_TYPE_PASSWORD");
			this.InputFormControlSFTPPassword.LabelText = this.GetString("SFTP_PASSWORD");
		    this.InputFormControlSFTPPrivateKey.LabelText = this.GetString("SFTP_PRIVATE_KEY");
		    this.InputFormControlSFTPPassPhrase.LabelText = this.GetString("SFTP_PRIVATE_KEY_PASSPHRASE");
            this.InputFormControlSFTPPutPath.LabelText = this.GetString("SFTP_UPLOAD_PATH");
			this.btnSftpTestConnection.Text = this.GetString("TEST_SERV_CONNECTIVITY");
			this.InputFormSectionPackageStatusUpdateSettings.Title = this.GetString("SFTP_TRANSPORT_PACKAGE_STATUS_SETTINGS");
			this.InputFormSectionPackageStatusUpdateSettings.Description = this.GetString("CFGCONN_SFTP_TRANSPORT_PACKAGE_STATUS_DESC");
			this.chkEnableLogParsing.Text = this.GetString("ENABLE_LOG_PARSING");
			this.InputFormControlLogParsingPath.LabelText = this.GetString("LOG_PARSING_PATH");
			this.InputFormSectionOfflineTransportSettings.Title = this.GetString("OFFLINE_TRANSPORT_SETTINGS");
			this.InputFormSectionOfflineTransportSettings.Description = this.GetString("CFGCONN_TARGET_APP_ID_DESC");
			this.InputFormControlLocalWebAppId.LabelText = this.GetString("WEB_APP_ID");
			this.InputFormControlRemoteWebAppId.LabelText = this.GetString("REMOTE_WEB_APP_ID");
			this.InputFormSectionConflictSettings.Title = this.GetString("CONFLICT_SETTINGS");
			this.InputFormSectionConflictSettings.Description = this.GetString("CFGCONN_CONFLICT_DETECT_DESC");
			this.InputFormControlChooseConflictSetting.LabelText = this.GetString("CFGCONN_CONFLICT_DETECT_FIELD");
			this.radApplyEvent.LabelText = this.GetString("CFGCONN_CONFLICT_APPLY_FIELD");
			this.radSkipEvent.LabelText = this.GetString("CFGCONN_CONFLICT_SKIP_FIELD");
			this.radGenerateConflict.LabelText = this.GetString("CFGCONN_CONFLICT_GEN_FIELD");
			this.InputFormControlChooseConflictSetting2.LabelText = this.GetString("CFGCONN_CONFLICT_DETECT_FIELD");
			this.chkSiteAdmins.Text = this.GetString("CFGCONN_CONFLICT_EMAIL_SA_FIELD");
			this.chkItemUpdater.Text = this.GetString("CFGCONN_CONFLICT_EMAIL_IU_FIELD");
			this.chkItemOwner.Text = this.GetString("CFGCONN_CONFLICT_EMAIL_IO_FIELD");
			this.chkSpecificEmailAddress.Text = this.GetString("CFGCONN_CONFLICT_EMAIL_SPEC_FIELD");
			this.InputFormSectionAdvancedProcessing.Title = this.GetString("CFGCONN_ADVANCED_CONN_SETTINGS");
			this.InputFormSectionAdvancedProcessing.Description = this.GetString("CFGCONN_BITS_ADVANCED_DESC");
			this.InputFormControlCaptureEvents.LabelText = this.GetString("ENABLE_CONN_EVENT_CAPTURE");
			this.InputFormControlEnableOutbound.LabelText = this.GetString("CFGCONN_PAUSE_CONTENT_PACKAGING");
			this.InputFormControlEnableInbound.LabelText = this.GetString("CFGCONN_PAUSE_PACKAGE_TRANSFER");
			this.chkEnablePackagePassword.Text = this.GetString("ENABLE_PACKAGE_ENCRYPTION");
			this.InputFormSectionCompression.Title = this.GetString("TRANSPORT_COMPRESSION_TITLE");
			this.InputFormSectionCompression.Description = this.GetString("TRANSPORT_COMPRESSION_DESCRPTION");
			this.InputFormSectionAdvancedTransportBITS.Title = this.GetString("TRANSPORT_BITS");
			this.InputFormSectionAdvancedTransportBITS.Description = this.GetString("TRANSPORT_BITS_DESC");
			this.InputFormSectionAdvancedGlobalTransport.Title = this.GetString("GENERAL_TRANSPORT_TITLE");
			this.InputFormSectionAdvancedGlobalTransport.Description = this.GetString("GENERAL_TRANSPORT_SETTINGS_DESC");
			this.InputFormControlBITSMode.LabelText = this.GetString("BITS_MODE");
			this.InputFormControlCompression.LabelText = this.GetString("COMPRESSIONCOLON");
			this.radCompressionNone.Text = this.GetString("NONE");
			this.radCompressionZip.Text = this.GetString("ZIP");
			this.radCompressionRDC.Text = this.GetString("RDC");
			this.InputFormControlRDCThreshold.LabelText = this.GetString("RDCSIZETHRESHOLD");
			this.radOnDemand.Text = this.GetString("ON_DEMAND");
			this.radPoll.Text = this.GetString("POLL");
			this.radFirewalled.Text = this.GetString("FIREWALLED");
			this.InputFormControlPassPhrase.LabelText = this.GetString("TARGET_REP_PASSPHRASE");
			this.InputFormControlRetryCount.LabelText = this.GetString("MAX_RETRY_COUNT");
			this.InputFormPauseConnectionDisablePause.LabelText = this.GetString("ENABLE_PAUSE_CONNECTION");
			this.InputFormControlPauseRetryCount.LabelText = this.GetString("MAX_RETRY_COUNT_BEFORE_PAUSE");
			this.InputFormControlPauseDuration.LabelText = this.GetString("PAUSE_DURATION");
			this.InputFormControlReplicationMode.LabelText = this.GetString("MNGFAM_REP_MODE_COL");
			this.InputFormControlVerbosity.LabelText = this.GetString("QI_VERBOSITY");
			this.InputFormControlSecondaryUrl.LabelText = this.GetString("SECONDARY_URL");
			this.InputFormControlSecondaryUsername.LabelText = this.GetString("SECONDARY_USERNAME");
			this.InputFormControlSecondaryPassword.LabelText = this.GetString("SECONDARY_PASSWORD");
			this.lbRetryType.Items[0].Text = ResourceText.GetString("INFINITE");
			this.lbRetryType.Items[1].Text = ResourceText.GetString("SPECIFIED_COUNT");
			this.InputFormSectionPrioritySettings.Title = this.GetString("ADVANCED_PRIORITY_SETTINGS");
			this.InputFormSectionPrioritySettings.Description = this.GetString("PRIORITY_SETTINGS_DESC");
			this.InputFormControlPriority.LabelText = this.GetString("PRIORITY");
			this.InputFormControlExpectedSpeed.LabelText = this.GetString("EXPECTED_SPEED");
			this.InputFormControlActualSpeed.LabelText = this.GetString("ACTUAL_SPEED");
			this.lblSpeedUnitsExpected.Text = this.GetString("SPEED_UNITS");
			this.lblSpeedUnitsActual.Text = this.GetString("SPEED_UNITS");
			this.InputFormControlPackagePassword.LabelText = this.GetString("PASSWORD") + ":";
			this.InputFormControlPackageConfirmPassword.LabelText = this.GetString("CONFIRM_PASSWORD") + ":";
			this.btnAvailGrpSort.Text = this.GetString("CFGCONN_AVAIL_REP_GRP_FIELD");
			// The link text carries raw image markup, so the sort links render with an arrow icon.
			// The sort click handlers rebuild this text with the icon for the direction just used.
			this.btnAvailGrpSort.Text += "    <img src=\"/_layouts/images/sortup.gif\" BORDER=0 />";
			this.btnSelectGrpSort.Text = this.GetString("CFGCONN_SELECT_REP_GRP_FIELD");
			this.btnSelectGrpSort.Text += "    <img src=\"/_layouts/images/sortup.gif\" BORDER=0 />";
			this.chkSecondaryIgnoreRemoteCertValidationWarnings.Text = this.GetString("CFGCONN_IGNORE_CERT_WARNING");
			this.btnSecondaryTestConnection.Text = this.GetString("TEST_SERV_CONNECTIVITY");
		}

		#region - Settings -

		/// <summary>
		/// Resolves the server being edited once per request and caches it in _server. The ID comes
		/// from view state if present, otherwise from the ServerId query value, which is then saved
		/// into view state. If no ID is found, or the lookup or conversion throws, a new server is
		/// added to PublishServer.Servers and returned instead.
		/// </summary>
		protected Server RepServer
		{
			get
			{
				if (this._server == null)
				{
					try
					{
						// Int32.MinValue marks that no ID was found. Only a real ID leads to a
						// lookup in the servers collection.
						Int32 serverId = Int32.MinValue;

						if (this.ViewState["ServerId"] == null)
						{
							if (this.Request["ServerId"] != null)
							{
								serverId = Convert.ToInt32(this.Request["ServerId"]);

								// Storing the ID keeps later postbacks on the same server even if
								// the query value is no longer read. Page_Load also compares
								// against this entry in the forced-add path.
								this.ViewState["ServerId"] = serverId;
							}
						}
						else
						{
							serverId = Convert.ToInt32(this.ViewState["ServerId"]);
						}

						if (serverId != Int32.MinValue)
						{
							this._server = this.PublishServer.Servers[serverId];

							// The remote web application ID is kept for RemoteWebApplicationId. If
							// the indexer returns null, this line throws, and the catch leads to a
							// new server being added.
							this.ViewState["RemoteWebAppId"] = this._server.RemoteVirtualServerID;
						}
					}
					catch	{ }

					// Reached for a new connection, a bad ID, or a failed lookup. Every caller
					// therefore gets a non-null server.
					if (this._server == null)
					{
						this._server = this.PublishServer.Servers.Add();
					}
				}

				return this._server;
			}
		}

		/// <summary>
		/// Returns the remote web application ID cached by RepServer. When the entry is missing,
		/// the unboxing cast of null throws and the method returns Guid.Empty.
		/// </summary>
		protected Guid RemoteWebApplicationId
		{
			get
			{
				Guid result = Guid.Empty;

				try
				{
					result = (Guid)this.ViewState["RemoteWebAppId"];
				}
				catch
				{
				}

				return result;
			}
		}

		/// <summary>
		/// Copies settings from the first transport configuration, if there is one, into the
		/// priority, speed, retry, BITS mode, verbosity, log parsing and pause controls. The
		/// transport-specific load methods call it first and then add their own fields.
		/// </summary>
		protected void loadBaseTransport()
		{
			if (this.RepServer.Transports.Count > 0)
			{
				Brabefen.Replicator.Transports.TransportConfiguration transportConfiguration = this.RepServer.Transports[0];

				this.txtPriority.Text = transportConfiguration.Priority.ToString();
				this.txtExpectedSpeed.Text = transportConfiguration.ExpectedSpeed.ToString();
				this.txtActualSpeed.Text = transportConfiguration.ActualSpeed.ToString();
				this.txtActualSpeed.Enabled = false;

				Brabefen.Replicator.Transports.ProtocolConfigurations.TransportProtocolConfiguration protocolConfiguration =
					transportConfiguration.ProtocolConfiguration;
				// With the infinite retry count, the dropdown selects that value and the count box
				// is cleared and disabled. Any other stored count selects the entry with value "0"
				// and shows the number. Example: a stored count of 5 gives "0" in the dropdown and
				// 5 in the box.
				if (protocolConfiguration.MaxRetryCount == Lorvevex.Replicator.Server.INFINITERETRYCOUNT)
				{
					this.lbRetryType.SelectedValue = protocolConfiguration.MaxRetryCount.ToString();
					this.txtRetryCount.Text = "";
					this.txtRetryCount.Enabled = false;
				}
				else
				{
					// Value "0" stands for the specified-count entry here. Page_Load and savePage
					// only ever compare the selected value with INFINITERETRYCOUNT.
					this.lbRetryType.SelectedValue = "0";
					this.txtRetryCount.Text = protocolConfiguration.MaxRetryCount.ToString();
					this.txtRetryCount.Enabled = true;
				}

				this.cbBITSMode.SelectedValue = protocolConfiguration.TransportPriority.ToString();
				this.cbVerbosity.SelectedValue = protocolConfiguration.VerbosityLevel.ToString();
				this.chkEnableLogParsing.Checked = transportConfiguration.EnableLogInterpreting;
				this.txtLogParsingPath.Enabled = transportConfiguration.EnableLogInterpreting;
				this.txtLogParsingPath.Text = transportConfiguration.LogImportPath;

				// Item 0 of enablePauseConnection means pause is enabled and item 1 means
				// disabled, matching what savePage reads. The verbosity dropdown is enabled and
				// disabled together with the two pause boxes.
				if (this.RepServer.EnablePauseConnection)
				{
					this.txtPauseRetryCount.Enabled = true;
					this.txtPauseDuration.Enabled = true;
					this.cbVerbosity.Enabled = true;
					this.enablePauseConnection.Items[0].Selected = true;
					this.enablePauseConnection.Items[1].Selected = false;
				}
				else
				{
					this.txtPauseRetryCount.Enabled = false;
					this.txtPauseDuration.Enabled = false;
					this.cbVerbosity.Enabled = false;
					this.enablePauseConnection.Items[0].Selected = false;
					this.enablePauseConnection.Items[1].Selected = true;
				}
			}

			// These boxes are still empty only when the server has no transport yet. In that case
			// the server-level priority and speeds fill them, and values from a transport take
			// precedence.
			if (string.IsNullOrEmpty(this.txtPriority.Text))
				this.txtPriority.Text = this.RepServer.Priority.ToString();
			if (string.IsNullOrEmpty(this.txtActualSpeed.Text))
				this.txtActualSpeed.Text = this.RepServer.ActualSpeed.ToString();
			if (string.IsNullOrEmpty(this.txtExpectedSpeed.Text))
				this.txtExpectedSpeed.Text = this.RepServer.ExpectedSpeed.ToString();
		}

		#region - BITS -
		/// <summary>
		/// Shows the BITS and target web application sections and hides the offline and all SFTP
		/// sections. Filling the fields is left to loadTransportBITS.
		/// </summary>
		protected void setTransportBITS()
		{
			this.InputFormSectionAdvancedTransportBITS.Visible = true;
			this.InputFormSectionOfflineTransportSettings.Visible = false;
			this.InputFormSectionSFTPTransportLocalSettings.Visible = false;
			this.InputFormSectionSFTPTransportRemoteSettings.Visible = false;
			this.InputFormSectionPackageStatusUpdateSettings.Visible = false;
			this.InputFormSectionTargetWebApplication.Visible = true;
		}

		/// <summary>
		/// Adds the BITS address, port, domain, user, masked secrets and Kerberos flag. The first
		/// transport is read as a BITS configuration because loadPage calls this only for BITS
		/// servers.
		/// </summary>
		protected void loadTransportBITS()
		{
			this.loadBaseTransport();

			if(this.RepServer.Transports.Count > 0)
			{
				Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration config =
					(Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)this.RepServer.Transports[0].ProtocolConfiguration;
				this.txtDNSName.Text = config.Address;
				this.txtPort.Text = config.Port.ToString();
				this.txtDomain.Text = config.Domain;
				this.txtUserName.Text = config.UserName;
				// The real password is never put in the form. PasswordMask shows that one is
				// stored, and savePage and generateTransport skip writing a box that still holds a
				// mask.
				if (config.PasswordIsSet)
				{
					this.txtPassword.Text = this.RepServer.PublishServer.PasswordMask;
				}
			    if (config.PassPhraseIsSet)
			    {
			        this.txtPassPhrase.Text = this.RepServer.PublishServer.PasswordMask;
			    }
			    this.chkKerberos.Checked = config.Kerberos;

				// Done again here because the mask was set after Page_Load had already copied Text
				// into the rendered value.
				this.txtPassword.Attributes["Value"] = this.txtPassword.Text;
                this.txtPassPhrase.Attributes["Value"] = this.txtPassPhrase.Text;
			}

			// For a server without a transport, the port falls back to the server's own Port
			// setting.
			if(string.IsNullOrEmpty(this.txtPort.Text))
				this.txtPort.Text = this.RepServer.Port.ToString();
		}
		#endregion - BITS -

		#region - OFFLINE -
		/// <summary>
		/// Shows only the offline section among the transport sections, including hiding the target
		/// web application section. It then loads the offline IDs straight away, so a change of the
		/// transport dropdown also fills them.
		/// </summary>
		protected void setTransportOffline()
		{
			this.InputFormSectionAdvancedTransportBITS.Visible = false;
			this.InputFormSectionOfflineTransportSettings.Visible = true;
			this.InputFormSectionSFTPTransportLocalSettings.Visible = false;
			this.InputFormSectionSFTPTransportRemoteSettings.Visible = false;
			this.InputFormSectionPackageStatusUpdateSettings.Visible = false;
			this.InputFormSectionTargetWebApplication.Visible = false;

			this.loadTransportOffline();
		}

		/// <summary>
		/// The local ID shown is the publish server's RemoteID, and the remote ID is this server's
		/// RemoteVirtualServerID. savePage parses the remote box back into a GUID.
		/// </summary>
		protected void loadTransportOffline()
		{
			this.loadBaseTransport();

			this.txtLocalWebAppId.Text = this.RepServer.PublishServer.RemoteID.ToString();
			this.txtRemoteWebAppId.Text = this.RepServer.RemoteVirtualServerID.ToString();
		}
		#endregion - OFFLINE -

		#region - GATEWAY -

		/// <summary>
		/// Gateway shows the offline section together with the target web application section and
		/// hides BITS and SFTP. loadPage pairs it with loadTransportOffline.
		/// </summary>
		protected void setTransportGateway()
		{
			this.InputFormSectionAdvancedTransportBITS.Visible = false;
			this.InputFormSectionOfflineTransportSettings.Visible = true;
			this.InputFormSectionSFTPTransportLocalSettings.Visible = false;
			this.InputFormSectionSFTPTransportRemoteSettings.Visible = false;
			this.InputFormSectionPackageStatusUpdateSettings.Visible = false;
			this.InputFormSectionTargetWebApplication.Visible = true;
		}

		#endregion - GATEWAY -

		#region - SFTP -

		/// <summary>
		/// Shows the local, remote and package-status SFTP sections and hides BITS, offline and
		/// target web application.
		/// </summary>
		protected void setTransportSFTP()
		{
			this.InputFormSectionAdvancedTransportBITS.Visible = false;
			this.InputFormSectionOfflineTransportSettings.Visible = false;
			this.InputFormSectionSFTPTransportLocalSettings.Visible = true;
			this.InputFormSectionSFTPTransportRemoteSettings.Visible = true;
			this.InputFormSectionPackageStatusUpdateSettings.Visible = true;
			this.InputFormSectionTargetWebApplication.Visible = false;
		}

		/// <summary>
		/// Fills both sides of an SFTP connection. The local side is the account the remote party
		/// uses, with its password or public key and import path. The remote side is host, port,
		/// user, password or private key, passphrase and put path. Secrets are masked as for BITS,
		/// while the key texts are shown as stored.
		/// </summary>
		protected void loadTransportSFTP()
		{
			this.loadBaseTransport();

			if(this.RepServer.Transports.Count > 0)	{
				Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration config =
					(Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)this.RepServer.Transports[0].ProtocolConfiguration;
				this.txtSFTPLocalUserName.Text = config.ServerUserName;
				if (config.ServerPasswordIsSet) {
					this.txtSFTPLocalPassword.Text = this.RepServer.PublishServer.PasswordMask;
				}
                this.txtSFTPLocalPassword.Attributes["Value"] = this.txtSFTPLocalPassword.Text;

			    this.txtSFTPLocalPublicKey.Text = config.ServerPublicKey;
                this.txtSFTPImportPath.Text = config.ImportPath;
				this.txtSFTPHost.Text = config.Host;
				this.txtSFTPPort.Text = config.Port.ToString();
				this.txtSFTPUserName.Text = config.UserName;
				if (config.PasswordIsSet) {
					this.txtSFTPPassword.Text = this.RepServer.PublishServer.PasswordMask;
				}
				if (config.PassPhraseIsSet)	{
					this.txtSFTPPassPhrase.Text = this.RepServer.PublishServer.PasswordMask;
				}
                this.txtSFTPPassword.Attributes["Value"] = this.txtSFTPPassword.Text;
                this.txtSFTPPassPhrase.Attributes["Value"] = this.txtSFTPPassPhrase.Text;
			    this.txtSFTPPrivateKey.Text = config.PrivateKey;
				this.txtSFTPPutPath.Text = config.PutPath;

			    #region - Local Transport -
                // A radio is checked only when exactly one credential kind is stored. Example: a
                // stored password and no public key checks Password and enables the password box.
                // With both stored, neither radio is checked, and the key-related controls are
                // disabled along with the password box. With neither stored, the block is skipped
                // and the controls keep their current state.
                if (config.ServerPasswordIsSet || config.ServerPublicKeyIsSet)
                {
                    this.radLocalAuthenticationTypePassword.Checked = (config.ServerPasswordIsSet && !config.ServerPublicKeyIsSet);
                    this.txtSFTPLocalPassword.Enabled = this.radLocalAuthenticationTypePassword.Checked;
                    this.radLocalAuthenticationTypePubKey.Checked = (!config.ServerPasswordIsSet && config.ServerPublicKeyIsSet);
                    this.txtSFTPLocalPublicKey.Enabled = this.radLocalAuthenticationTypePubKey.Checked;
                    this.fileUploadLocalPublicKey.Enabled = this.radLocalAuthenticationTypePubKey.Checked;
                    this.btnUploadLocalPublicKey.Enabled = this.radLocalAuthenticationTypePubKey.Checked;
                }
			    #endregion - Local Transport -

			    #region - Remote Transport -
                // Same rule for the remote side, with the private key in place of the public key.
                if (config.PasswordIsSet || config.PrivateKeyIsSet) {
					this.radAuthenticationTypePassword.Checked = (config.PasswordIsSet && !config.PrivateKeyIsSet);
                    this.txtSFTPPassword.Enabled = this.radAuthenticationTypePassword.Checked;
					this.radAuthenticationTypePubKey.Checked = (!config.PasswordIsSet && config.PrivateKeyIsSet);
                    this.txtSFTPPrivateKey.Enabled = this.radAuthenticationTypePubKey.Checked;
                    this.fileUploadPrivateKey.Enabled = this.radAuthenticationTypePubKey.Checked;
                    this.btnUploadPrivateKey.Enabled = this.radAuthenticationTypePubKey.Checked;
				}
			    #endregion - Remote Transport -
			}
			else
			{
			    // A new SFTP connection starts with the same default account name on both sides.
			    // Boxes that already hold text are kept.
			    if (string.IsNullOrEmpty(this.txtSFTPLocalUserName.Text))
			        this.txtSFTPLocalUserName.Text = "ReplicatorSFTPAccount";

			    if (string.IsNullOrEmpty(this.txtSFTPUserName.Text))
			        this.txtSFTPUserName.Text = "ReplicatorSFTPAccount";
			}

			if(string.IsNullOrEmpty(this.txtSFTPPort.Text))
				this.txtSFTPPort.Text = this.Replicator.Settings.SFTPSettings.SFTPServerPort.ToString();

			// The default log path is the import path with trailing slashes removed plus
			// "/Reports". Example: "/import/" becomes "/import/Reports", and an empty import path
			// gives "/Reports".
			if (this.chkEnableLogParsing.Checked && string.IsNullOrEmpty(this.txtLogParsingPath.Text))
				this.txtLogParsingPath.Text = this.txtSFTPImportPath.Text.TrimEnd('/') + "/Reports";
		}

		#endregion - SFTP -

		/// <summary>
		/// loadPage runs this before the transport-specific loads, so any value they read from a
		/// stored transport overwrites these defaults. It also turns pause connection on, which
		/// loadBaseTransport then replaces with the stored choice when a transport exists.
		/// </summary>
		protected void loadTransportDefaults()
		{
			#region - BITS -
			if (string.IsNullOrEmpty(this.txtPort.Text))
				this.txtPort.Text = this.RepServer.Port.ToString();
			#endregion - BITS -

			#region - SFTP -
			if (string.IsNullOrEmpty(this.txtSFTPPort.Text))
				this.txtSFTPPort.Text = this.Replicator.Settings.SFTPSettings.SFTPServerPort.ToString();

			if (string.IsNullOrEmpty(this.txtSFTPLocalUserName.Text))
				this.txtSFTPLocalUserName.Text = "ReplicatorSFTPAccount";

			if (string.IsNullOrEmpty(this.txtSFTPUserName.Text))
				this.txtSFTPUserName.Text = "ReplicatorSFTPAccount";

			this.enablePauseConnection.Items[0].Selected = true;
			this.enablePauseConnection.Items[1].Selected = false;
			this.txtPauseRetryCount.Enabled = true;
			this.txtPauseDuration.Enabled = true;
			this.cbVerbosity.Enabled = true;
			#endregion - SFTP -
		}

		#endregion - Settings -

		/// <summary>
		/// Identifies which confirm box was answered. Its name travels through mbConfirm.confirm
		/// and comes back in the posted MessageBoxType field, where Page_Load parses it. Invalid is
		/// the fallback when parsing fails.
		/// </summary>
		private enum MessageBoxes
		{
			Invalid = -1,
			ConfirmAdd
		}

		#region - Page Methods -

		#region - loadPage -

		/// <summary>
		/// Builds the form. Without an enabled publish server, it hides every section and shows
		/// only the error. Otherwise, on the first request it binds the transport and group lists.
		/// Then, on every call, it fills the fields from RepServer: transport, groups, conflict
		/// handling, event capture, encryption, compression, replication mode and pause settings.
		/// </summary>
		protected override void loadPage()
		{
			base.loadPage();

			this.lblErrorMessage.Text = string.Empty;

			if(this.PublishServer == null || !this.PublishServer.Enabled)
			{
				// Messages are joined with <br/>. Since the label was just cleared, the single
				// check here leaves only this message in it.
				this.lblErrorMessage.Text += this.lblErrorMessage.Text.Length > 0 ? "<br/>" + this.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST") : this.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST");
			}

			// An empty error label is the sole test for showing the form. A non-empty one hides
			// every section, disables the bottom submit button and returns before any field is
			// loaded.
			if(string.IsNullOrEmpty(this.lblErrorMessage.Text))
			{
				this.ButtonSection1.Visible = true;
				this.InputFormSectionGeneralSettings.Visible = true;
				this.InputFormSectionTargetWebApplication.Visible = true;
				this.InputFormSectionReplicationGroups.Visible = true;
				this.InputFormSectionOfflineTransportSettings.Visible = true;
				this.InputFormSectionConflictSettings.Visible = true;
				this.InputFormSectionCompression.Visible = true;
				this.InputFormSectionAdvancedTransportBITS.Visible = true;
				this.InputFormSectionAdvancedProcessing.Visible = true;
				this.InputFormSectionPrioritySettings.Visible = true;
				this.InputFormSectionSFTPTransportLocalSettings.Visible = true;
				this.InputFormSectionSFTPTransportRemoteSettings.Visible = true;
				this.InputFormSectionPackageStatusUpdateSettings.Visible = true;
				this.InputFormSectionAdvancedGlobalTransport.Visible = true;
				this.btnSubmitBottom.Enabled = true;

				this.pnlErrorMessage.Visible = false;
			}
			else
			{
				this.ButtonSection1.Visible = false;
				this.InputFormSectionGeneralSettings.Visible = false;
				this.InputFormSectionTargetWebApplication.Visible = false;
				this.InputFormSectionReplicationGroups.Visible = false;
				this.InputFormSectionOfflineTransportSettings.Visible = false;
				this.InputFormSectionConflictSettings.Visible = false;
				this.InputFormSectionCompression.Visible = false;
				this.InputFormSectionAdvancedTransportBITS.Visible = false;
				this.InputFormSectionAdvancedProcessing.Visible = false;
				this.InputFormSectionPrioritySettings.Visible = false;
				this.InputFormSectionSFTPTransportLocalSettings.Visible = false;
				this.InputFormSectionSFTPTransportRemoteSettings.Visible = false;
				this.InputFormSectionPackageStatusUpdateSettings.Visible = false;
				this.InputFormSectionAdvancedGlobalTransport.Visible = false;
				this.btnSubmitBottom.Enabled = false;

				this.pnlErrorMessage.Visible = true;

				return;
			}

			// The dropdown and available-group list are bound only on the first request. Postbacks
			// keep their items and selections from view state.
			if(!this.IsPostBack)
			{
				#region - Transport Selection -
				List<string> transportModes = new List<string>(Enum.GetNames(typeof(Lorvevex.Replicator.Server.TransportMode)));
                // SFTP is left out of the transport list on WSS 3.0 or when the license lacks the
                // MODULE_REPLICATOR_REPLICATE_BITS feature.
                if ((Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30) || !this.Replicator.License.IsEnabledFeature(LicenseFeatureType.MODULE_REPLICATOR_REPLICATE_BITS)) 
					transportModes.Remove(Lorvevex.Replicator.Server.TransportMode.SFTP.ToString());		// remove SFTP as Transport Option

				// The transport options are the enum names, so savePage and btnSubmit_Click can
				// parse the selected value straight back with Enum.Parse.
				transportModes.Remove(Lorvevex.Replicator.Server.TransportMode.STATUS.ToString());			// never offered

				this.cbTransport.DataSource = transportModes;
				this.cbTransport.DataBind();
				#endregion - Transport Selection -

				// Each group shows its Name and carries its Id as the value. savePage turns that
				// value back into a GUID to find the group.
				this.lbAvailableGroups.DataSource = this.PublishServer.ReplicationGroups;
				this.lbAvailableGroups.DataTextField = "Name";
				this.lbAvailableGroups.DataValueField = "Id";
				this.lbAvailableGroups.DataBind();

				this.Page.SetFocus(this.txtName);
			}

			// Defaults come before the switch so that stored values loaded by the switch take
			// precedence.
			loadTransportDefaults();

			#region - Replication Servers -
			// Shows and fills the sections for the server's stored transport. For a new server
			// this is whatever mode Servers.Add gave it. Modes other than these four leave the
			// section visibility set above.
			Lorvevex.Replicator.Server.TransportMode transport = this.RepServer.Transport;

			switch (transport)
			{
				case Lorvevex.Replicator.Server.TransportMode.BITS:
					this.setTransportBITS();
					this.loadTransportBITS();

					break;

				case Lorvevex.Replicator.Server.TransportMode.SFTP:
					this.setTransportSFTP();
					this.loadTransportSFTP();
					break;

				case Lorvevex.Replicator.Server.TransportMode.Offline:
					this.setTransportOffline();
					break;

				case Lorvevex.Replicator.Server.TransportMode.Gateway:
					this.setTransportGateway();
					this.loadTransportOffline();
					break;
			}

			this.txtName.Text = this.RepServer.Name;
			this.cbTransport.SelectedValue = this.RepServer.Transport.ToString();

			// The advanced transport section is shown only for BITS and SFTP. If SelectedItem is
			// null, the exception is swallowed and the visibility and compression options are left
			// as they were.
			try
			{
			    if (this.cbTransport.SelectedItem.Value == "BITS" ||
			        this.cbTransport.SelectedItem.Value == "SFTP")
			    {
			        this.InputFormSectionAdvancedGlobalTransport.Visible = true;
			    }
			    else
			    {
			        this.InputFormSectionAdvancedGlobalTransport.Visible = false;
			    }

                HideDCCompression(this.cbTransport.SelectedItem.Value);
			}
			catch { /* just trap the exception */ }

			// Moves every group the server already belongs to from the available list into the
			// selected list. The selected list then reflects stored membership, which savePage
			// compares against.
			foreach(ReplicationGroup replicationGroup in this.RepServer.ReplicationGroups)
			{
				ListItem groupItem = this.lbAvailableGroups.Items.FindByValue(replicationGroup.Id.ToString());
				this.lbAvailableGroups.Items.Remove(groupItem);

				ListItem item = new ListItem(replicationGroup.Name, replicationGroup.Id.ToString());

				this.lbSelectedGroups.Items.Add(item);
			}

			this.cbProtocol.SelectedValue = this.RepServer.Protocol.ToString();
			#endregion - Replication Servers -


			#region - Conflict Resolution -
			// Checks the radio for the stored conflict handling. An unmatched value leaves all
			// three as they are, and savePage then keeps the stored value.
			switch (this.RepServer.ConflictProcessing)
			{
				case ServerConflictHandling.ApplyEvent:
					this.radApplyEvent.Checked = true;
					break;

				case ServerConflictHandling.SkipEvent:
					this.radSkipEvent.Checked = true;
					break;

				case ServerConflictHandling.GenerateConflict:
					this.radGenerateConflict.Checked = true;
					break;
			}

			this.chkSiteAdmins.Checked = this.RepServer.EmailSiteAdmins;
			this.chkItemUpdater.Checked = this.RepServer.EmailUpdateUser;
			this.chkItemOwner.Checked = this.RepServer.EmailOriginalUser;
			this.chkSpecificEmailAddress.Checked = this.RepServer.EmailSpecificUsers;
			this.txtEmailAddresses.Text = this.RepServer.EmailSpecificUsersEmailAddresses;
			#endregion - Conflict Resolution -

			#region - Event Capture -
			// The address box is only ever enabled here. Disabling it when the box is unchecked is
			// left to Page_Load and the markup.
			if (this.chkSpecificEmailAddress.Checked)
			{
				this.txtEmailAddresses.Enabled = true;
			}

			this.radCaptureEventsOn.Checked = this.RepServer.CaptureEvents;
			this.radCaptureEventsOff.Checked = !this.RepServer.CaptureEvents;

			// Without the captured-events license, both radios are locked and Off is shown.
			// savePage writes CaptureEvents only while the On radio is enabled, so the stored
			// value is not overwritten.
			if( !this.Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowReplicationOfCapturedEvents))
			{
				this.radCaptureEventsOn.Enabled = false;
				this.radCaptureEventsOff.Enabled = false;

				this.radCaptureEventsOn.Checked = false;
				this.radCaptureEventsOff.Checked = true;
			}

			// The radios ask whether to pause, so they show the inverse of the Enable flags.
			// Example: EnableOutbound true checks Off for pause content packaging.
			this.radPauseContentPackagingOn.Checked = !this.RepServer.EnableOutbound;
			this.radPauseContentPackagingOff.Checked = this.RepServer.EnableOutbound;
			this.radPausePackageTransferOn.Checked = !this.RepServer.EnableInbound;
			this.radPausePackageTransferOff.Checked = this.RepServer.EnableInbound;
			#endregion - Event Capture -

			#region - Encryption -
			// Both package password boxes get the mask, so they match in savePage and neither is
			// written back unless retyped.
			if(this.RepServer.PackagePasswordIsSet)
			{
				this.txtPackagePassword.Text = this.RepServer.PublishServer.PasswordMask;
				this.txtPackagePasswordRetype.Text = this.RepServer.PublishServer.PasswordMask;
			}

			// Encryption counts as on when the box holds any text, the mask included. An empty box
			// unchecks it and disables both password boxes.
			if(string.IsNullOrEmpty(this.txtPackagePassword.Text))
			{
				this.chkEnablePackagePassword.Checked = false;
				this.txtPackagePassword.Enabled = false;
				this.txtPackagePasswordRetype.Enabled = false;
			}
			else
			{
				this.chkEnablePackagePassword.Checked = true;
			}
			#endregion - Encryption -

			#region - BITS -
			this.txtSecondaryUrl.Text = this.RepServer.SecondaryUrl;
			this.txtSecondaryUsername.Text = this.RepServer.SecondaryUsername;

			if(this.RepServer.SecondaryPasswordIsSet)
			{
				this.txtSecondaryPassword.Text = this.RepServer.PublishServer.PasswordMask;
			}

			if(this.PublishServer.Replicator.RDCVersion == 0)
			{
				//we're checking to see if RDC is supported in this app version.
				//If it is not, RDC cannot be selected.
				this.radCompressionRDC.Enabled = false;
			}

			switch (this.RepServer.Compression)
			{
				case Lorvevex.Replicator.Server.CompressionScheme.None:
					this.radCompressionNone.Checked = true;
					break;

				case Lorvevex.Replicator.Server.CompressionScheme.Zip:
					this.radCompressionZip.Checked = true;
					break;

				case Lorvevex.Replicator.Server.CompressionScheme.DC:
					this.radCompressionRDC.Checked = true;
					break;

				default:
					break;
			}

			if (this.radCompressionRDC.Checked)
			{
				this.txtRDCThreshold.Enabled = true;
			}
			else
			{
				this.txtRDCThreshold.Enabled = false;
			}

			// The stored threshold is multiplied by 1024 for display, and savePage divides by
			// 1024. Example: a stored 2 shows as 2048, and typing 4096 stores 4.
			this.txtRDCThreshold.Text = (this.RepServer.RDCSizeThreshold * 1024).ToString();
			this.chkIgnoreRemoteCertValidationWarnings.Checked = this.RepServer.IgnoreRemoteServerValidation;

			switch (this.RepServer.ServerReplicationMode)
			{
				case ReplicationMode.OnDemand:
					this.radOnDemand.Checked = true;
					this.radPoll.Checked = false;
					this.radFirewalled.Checked = false;
					break;

				case ReplicationMode.Poll:
					this.radOnDemand.Checked = false;
					this.radPoll.Checked = true;
					this.radFirewalled.Checked = false;
					break;

				// Both firewalled modes show as the single Firewalled choice. All three radios are
				// locked, so the mode cannot be changed here, and the passphrase control is shown.
				case ReplicationMode.FirewalledSender:
				case ReplicationMode.FirewalledReceiver:
					this.radOnDemand.Checked = false;
					this.radPoll.Checked = false;
					this.radFirewalled.Checked = true;

					this.radOnDemand.Enabled = false;
					this.radPoll.Enabled = false;
					this.radFirewalled.Enabled = false;

					// In this case savePage requires a passphrase and throws
					// CFGCONN_TARGET_REP_PASSPHRASE_MISSING when the box is empty.
					this.InputFormControlPassPhrase.Visible = true;
					break;

				default:
					break;
			}

			this.txtPauseRetryCount.Text = this.RepServer.MaxRetryCountBeforePause.ToString();
			this.txtPauseDuration.Text = this.RepServer.PauseDuration.ToString();
			#endregion - BITS -

			// Repeats Page_Load's value copy for the boxes this method just filled with masks,
			// which Page_Load had already processed.
			this.txtSecondaryPassword.Attributes["Value"] = this.txtSecondaryPassword.Text;
			this.txtPackagePassword.Attributes["Value"] = this.txtPackagePassword.Text;
			this.txtPackagePasswordRetype.Attributes["Value"] = this.txtPackagePasswordRetype.Text;
		}

		#endregion - loadPage -

		#region - savePage -

		/// <summary>
		/// Copies every form value onto RepServer and checks the package password, passphrase and
		/// retry and pause numbers, throwing ReplicatorException with a localized message on bad
		/// input. The test buttons pass false, which stops after the copy. addServer passes true,
		/// which also stores the server, builds its transport and syncs groups. Errors raised
		/// before the Save block are never turned into RemoteTestFailed.
		/// </summary>
		protected override void savePage(bool Save)
		{
			base.savePage(Save);

			// The name is trimmed in the box too, so a redisplayed form shows exactly what was
			// stored.
			this.txtName.Text = this.txtName.Text.Trim();
			this.RepServer.Name = this.txtName.Text;
			this.RepServer.Transport = (Lorvevex.Replicator.Server.TransportMode)Enum.Parse(typeof(Lorvevex.Replicator.Server.TransportMode), this.cbTransport.SelectedValue);
			this.RepServer.Protocol = this.cbProtocol.SelectedValue;
			this.RepServer.Address = this.txtDNSName.Text;

			try
			{
				this.RepServer.Port = Convert.ToInt32(this.txtPort.Text);
			}
			catch (FormatException) // the port number string was empty so we don't need to touch the RemoteServer and the default will be used.
			{ }
			this.RepServer.Domain = this.txtDomain.Text;
			this.RepServer.UserName = this.txtUserName.Text;

			// When IsPasswordMask accepts the text, the stored password is left as it was. The
			// load methods fill these boxes with PasswordMask, not the real secret.
			if (!IsPasswordMask(this.txtPassword.Text))
			{
				this.RepServer.Password = this.txtPassword.Text;
			}
			// An empty or non-GUID remote ID is ignored here and the server keeps its previous
			// value. The Save block below parses it again for the offline-style transports.
			try
			{
				this.RepServer.RemoteVirtualServerID = new Guid(this.txtRemoteWebAppId.Text);
			}
			catch
			{ }

			#region - Conflict Resolution -
			if (this.radApplyEvent.Checked)
			{
				this.RepServer.ConflictProcessing = ServerConflictHandling.ApplyEvent;
			}
			if (this.radSkipEvent.Checked)
			{
				this.RepServer.ConflictProcessing = ServerConflictHandling.SkipEvent;
			}
			if (this.radGenerateConflict.Checked)
			{
				this.RepServer.ConflictProcessing = ServerConflictHandling.GenerateConflict;
			}

			this.RepServer.EmailSiteAdmins = this.chkSiteAdmins.Checked;
			this.RepServer.EmailUpdateUser = this.chkItemUpdater.Checked;
			this.RepServer.EmailOriginalUser = this.chkItemOwner.Checked;
			this.RepServer.EmailSpecificUsers = this.chkSpecificEmailAddress.Checked;
			this.RepServer.EmailSpecificUsersEmailAddresses = this.txtEmailAddresses.Text;
			#endregion - Conflict Resolution -

			#region - Event Capture -
			// A disabled On radio means the license forbids event capture, so the stored setting
			// is left alone.
			if (this.radCaptureEventsOn.Enabled)
			{
				this.RepServer.CaptureEvents = this.radCaptureEventsOn.Checked;
			}

			// The radios ask whether to pause, so the stored flags are their inverse. Example:
			// checking On for pause package transfer stores EnableInbound false.
			this.RepServer.EnableOutbound = !this.radPauseContentPackagingOn.Checked;
			this.RepServer.EnableInbound = !this.radPausePackageTransferOn.Checked;
			#endregion - Event Capture -

			this.RepServer.TransportPriority = (Transport.TransportPriority)Enum.Parse(typeof(Transport.TransportPriority), this.cbBITSMode.SelectedValue);
			this.RepServer.Verbosity = (Lorvevex.Replicator.Server.VerbosityLevel)Enum.Parse(typeof(Lorvevex.Replicator.Server.VerbosityLevel), this.cbVerbosity.SelectedValue);

			#region - Encryption -
			// The blank check and the match check run before the mask check. Two boxes holding the
			// mask therefore pass both checks and keep the stored password.
			if(this.chkEnablePackagePassword.Checked)
			{
				if(string.IsNullOrEmpty(this.txtPackagePassword.Text))
				{
					throw new ReplicatorException(this.GetString("PACKAGE_PASSWORD_CANT_BE_BLANK"));
				}

				if(this.txtPackagePassword.Text != this.txtPackagePasswordRetype.Text)
				{
					throw new ReplicatorException(this.GetString("PACKAGE_PASSWORDS_DO_NOT_MATCH"));
				}

				if (!IsPasswordMask(this.txtPackagePassword.Text))
				{
					this.RepServer.PackagePassword = this.txtPackagePassword.Text;
				}
			}
			else
			{
				// Turning encryption off clears the stored package password rather than leaving
				// the old one.
				this.RepServer.PackagePassword = string.Empty;
			}
			#endregion - Encryption -

			if (!IsPasswordMask(this.txtPassPhrase.Text))
			{
				this.RepServer.PassPhrase = this.txtPassPhrase.Text;
			}

			// Firewalled mode demands a passphrase. A mask counts as present, so a stored
			// passphrase satisfies the check without being retyped.
			if (this.radFirewalled.Checked && string.IsNullOrEmpty(this.txtPassPhrase.Text))
			{
				throw new ReplicatorException(this.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISSING"));
			}

			#region - BITS -
			this.RepServer.SecondaryUrl = this.txtSecondaryUrl.Text;
			this.RepServer.SecondaryUsername = this.txtSecondaryUsername.Text;

			if (!IsPasswordMask(this.txtSecondaryPassword.Text))
			{
				this.RepServer.SecondaryPassword = this.txtSecondaryPassword.Text;
			}

			this.RepServer.Priority = Convert.ToInt32(this.txtPriority.Text);
			this.RepServer.ActualSpeed = Convert.ToInt32(this.txtActualSpeed.Text);
			this.RepServer.ExpectedSpeed = Convert.ToInt32(this.txtExpectedSpeed.Text);

			#region - Conflict Resolution -
			if (this.radApplyEvent.Checked)
			{
				this.RepServer.ConflictProcessing = ServerConflictHandling.ApplyEvent;
			}
			if (this.radSkipEvent.Checked)
			{
				this.RepServer.ConflictProcessing = ServerConflictHandling.SkipEvent;
			}
			if (this.radGenerateConflict.Checked)
			{
				this.RepServer.ConflictProcessing = ServerConflictHandling.GenerateConflict;
			}
			#endregion - Conflict Resolution -

			#region - Compression -
			if (this.radCompressionNone.Checked)
			{
				this.RepServer.Compression = Lorvevex.Replicator.Server.CompressionScheme.None;
			}
			if (this.radCompressionZip.Checked)
			{
				this.RepServer.Compression = Lorvevex.Replicator.Server.CompressionScheme.Zip;
			}
			if (this.radCompressionRDC.Checked)
			{
				this.RepServer.Compression = Lorvevex.Replicator.Server.CompressionScheme.DC;
			}
			try
			{
				// The displayed value is divided by 1024 before storing, and a non-numeric box
				// leaves the stored threshold unchanged. Example: 3072 stores 3.
				this.RepServer.RDCSizeThreshold = (Convert.ToSingle(this.txtRDCThreshold.Text) / 1024);
			}
			catch
			{ }
			#endregion - Compression -

			this.RepServer.Kerberos = this.chkKerberos.Checked;

			// A checked box is written, and an unchecked one turns a stored
			// IgnoreRemoteServerValidation value off.
			if(this.chkIgnoreRemoteCertValidationWarnings.Checked || this.RepServer.IgnoreRemoteServerValidation)
			{
				this.RepServer.IgnoreRemoteServerValidation = this.chkIgnoreRemoteCertValidationWarnings.Checked;
			}

			if (this.radOnDemand.Checked)
			{
				this.RepServer.ServerReplicationMode = ReplicationMode.OnDemand;
			}

			if (this.radPoll.Checked)
			{
				this.RepServer.ServerReplicationMode = ReplicationMode.Poll;
			}

			// An existing FirewalledReceiver mode is kept. Any other mode becomes FirewalledSender
			// when the Firewalled radio is checked. Example: an OnDemand server with Firewalled
			// checked becomes FirewalledSender.
			if (this.radFirewalled.Checked && this.RepServer.ServerReplicationMode != ReplicationMode.FirewalledReceiver)
			{
				this.RepServer.ServerReplicationMode = ReplicationMode.FirewalledSender;
			}

			// Anything but the infinite entry requires a count that parses as Int16 and is greater
			// than zero. Example: "5" stores 5. "0", "-3", "" and "40000" all throw
			// CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT.
			if (this.lbRetryType.SelectedValue == Lorvevex.Replicator.Server.INFINITERETRYCOUNT.ToString())
			{
				this.RepServer.MaxRetryCount = Lorvevex.Replicator.Server.INFINITERETRYCOUNT;
			}
			else
			{
				try
				{
					this.RepServer.MaxRetryCount = Convert.ToInt16(this.txtRetryCount.Text);
					// This exception is caught by the catch below and thrown again with the same
					// message, so every failure in the block reports the same error.
					if (this.RepServer.MaxRetryCount <= 0)
					{
						throw new ReplicatorException(this.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT"));
					}
				}
				catch
				{
					throw new ReplicatorException(this.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT"));
				}
			}

			try
			{
				// Both pause values must fit in Int16. Example: "70000" overflows and empty text
				// fails to parse, and each gives its localized error.
				this.RepServer.MaxRetryCountBeforePause = Convert.ToInt16(this.txtPauseRetryCount.Text);
			}
			catch (FormatException)
			{
				throw new ReplicatorException(this.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT_BEFORE_PAUSE"));
			}
			catch (OverflowException)
			{
				throw new ReplicatorException(this.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT_BEFORE_PAUSE"));
			}

			try
			{
				// Checked the same way even when pause connection is turned off, so a disabled box
				// still has to hold a valid number.
				this.RepServer.PauseDuration = Convert.ToInt16(this.txtPauseDuration.Text);
			}
			catch (FormatException)
			{
				throw new ReplicatorException(this.GetString("CFGCONN_INVALID_VALUE_FOR_PAUSE_DURATION"));
			}
			catch (OverflowException)
			{
				throw new ReplicatorException(this.GetString("CFGCONN_INVALID_VALUE_FOR_PAUSE_DURATION"));
			}
			#endregion - BITS -

			// Stores the server and reduces any failure to a message. Without forceAddServer, that
			// message is raised as RemoteTestFailed. Group membership is updated only after a
			// successful or forced store.
			if (Save)
			{
				bool cont = true;
				string msg = string.Empty;

				try
				{
				    bool testConnection = true;
					// Transports that do not reach a remote web application are stored without a
					// remote test. Their remote web application ID is taken from the offline box.
					if (this.RepServer.Transport == Lorvevex.Replicator.Server.TransportMode.Offline 
                        || this.RepServer.Transport == Lorvevex.Replicator.Server.TransportMode.Gateway 
                        || this.RepServer.Transport == Lorvevex.Replicator.Server.TransportMode.SFTP 
                        || this.RepServer.Transport == Lorvevex.Replicator.Server.TransportMode.STATUS)
					{
						Guid remoteWebAppId = Guid.Empty;
						// Only text at least as long as a formatted GUID, 36 characters, is
						// parsed, and shorter text stores Guid.Empty. Longer text that is not a
						// GUID makes new Guid throw, and the catch below reports it like a failed
						// connection.
						if (this.txtRemoteWebAppId.Text != null &&
							this.txtRemoteWebAppId.Text.Length >= Guid.Empty.ToString().Length)
						{
							remoteWebAppId = new Guid(this.txtRemoteWebAppId.Text);
						}

						this.RepServer.RemoteVirtualServerID = remoteWebAppId;

						testConnection = false;
					}

					this.RepServer.EnablePauseConnection = this.enablePauseConnection.Items[0].Selected;
					// A FirewalledReceiver server is also stored without a remote test, whatever
					// its transport.
					if (RepServer.ServerReplicationMode == ReplicationMode.FirewalledReceiver)
						testConnection = false;

					// A confirmed forced add, or a transport that needs no test, goes through
					// UpdateWithoutRemoteTest. Otherwise Update is called, and its failures flow
					// into the catches below.
					if (this.forceAddServer || !testConnection)
					{
						this.RepServer.UpdateWithoutRemoteTest();
					}
					else
					{
						this.RepServer.Update();
					}

					// The transport is rebuilt from the values now on RepServer. The second update
					// then stores it without repeating the remote test.
					this.generateTransport(this.RepServer.Transport);

					this.RepServer.UpdateWithoutRemoteTest();
				}
				catch (SoapException se)
				{
				    cont = false;

					msg = new SoapExceptionHelper(se).Message;

					ReplicatorException.LogException(se, "Configure Remote Server - Remote Exception", msg, ReplicatorException.Level.Error);
				}
				catch (Exception ex)
				{
				    cont = false;

					msg = ex.Message;

					// Messages that contain none of the known texts are wrapped in the generic
					// connection failure message, with the original text as its argument.
					if (!ex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_ALREADY_EXISTS")) &&
						!ex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED")) &&
						!ex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_URL_ALREADY_EXISTS")) &&
						!ex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISMATCH")) &&
						!ex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_REQUIRED")) &&
						!ex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISSING")))
					{
						msg = this.GetString("UNABLE_TO_CONNECT_TO_SERV_PLZ_VERIFY_ADDR_AND_CREDENTIALS", ex.Message);
					}
					else
					{
						// A missing or taken name is not offered the "add anyway" dialog. It is
						// rethrown as a plain error, and RedirectConnectionPage shows it as an alert.
						if (ex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED")) ||
							ex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_ALREADY_EXISTS")))
						{
							ReplicatorException.LogException(ex, "Configure Remote Server - Local Exception", msg, ReplicatorException.Level.Error);
							throw new ReplicatorException(msg);
						}
						// A duplicate URL is also raised as a plain error, not as
						// RemoteTestFailed. An offline server with no remote ID gets the offline
						// text naming its URL, another offline server gets the generic text, and
						// all other transports get the generic text with the URL set off by
						// spaces.
						if (ex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_URL_ALREADY_EXISTS")))
						{
							ReplicatorException.LogException(ex, "Local Exception", msg, ReplicatorException.Level.Error);
							string originalMessage = string.Empty;
                            // Passphrase mismatch, required and missing messages reach neither
                            // branch. They fall through to the log below, so without
                            // forceAddServer they come back as RemoteTestFailed.
                            if (this.RepServer.Transport == Lorvevex.Replicator.Server.TransportMode.Offline)
							{
								if (this.RepServer.RemoteVirtualServerID == Guid.Empty)
								{
									originalMessage = ResourceText.GetString("OFFLINE_CONNECTION_URL_ALREADY_EXISTS", this.RepServer.URL);
								}
								else
								{
									originalMessage = ResourceText.GetString("CONNECTION_URL_ALREADY_EXISTS", " ");
								}
							}
							else
							{
								string tempString = String.Format(" {0} ", this.RepServer.URL);
								originalMessage = ResourceText.GetString("CONNECTION_URL_ALREADY_EXISTS", tempString);
							}
							throw new ReplicatorException(originalMessage);
						}
					}

					// Reached for the wrapped connection failure and for the passphrase messages.
					// The message is kept as is, and only cont decides what happens next.
					ReplicatorException.LogException(ex, "Configure Remote Server - Local Exception", msg, ReplicatorException.Level.Error);
				}

				// When the save failed and the user has not yet confirmed, the error is rethrown
				// as RemoteTestFailed. RedirectConnectionPage turns that into the "add anyway" dialog. On OK,
				// Page_Load sets forceAddServer, and this block then swallows the same failure.
				if (!cont && !this.forceAddServer)
					throw new ReplicatorException(msg, ReplicatorException.ErrorNumber.RemoteTestFailed);

				// Removes this server from every group it belongs to that is no longer in the
				// selected list.
				foreach (ReplicationGroup replicationGroup in this.RepServer.ReplicationGroups)
				{
					if (this.lbSelectedGroups.Items.FindByValue(replicationGroup.Id.ToString()) == null &&
						replicationGroup.Members.Contains(this.RepServer))
					{
						replicationGroup.Members[this.RepServer.ServerID].Delete();
					}
				}

				// Adds the server to each selected group that does not yet contain it. The list
				// value is the group Id bound in loadPage, parsed back to a GUID.
				foreach (ListItem item in this.lbSelectedGroups.Items)
				{
					ReplicationGroup selectedReplicationGroup = this.PublishServer.ReplicationGroups[new Guid(item.Value)];

					if (!selectedReplicationGroup.Members.Contains(this.RepServer))
					{
						selectedReplicationGroup.Members.Add(this.RepServer).Update();
					}
				}
			}
		}

		/// <summary>
		/// Makes RepServer's first transport match the chosen mode, then copies the common fields
		/// and the mode-specific fields from the form into it. Offline and Gateway get only the
		/// common fields and the retry, verbosity and priority settings at the end. The result is
		/// stored by the caller's next update.
		/// </summary>
		private void generateTransport(Lorvevex.Replicator.Server.TransportMode TransportMode)
		{
			Brabefen.Replicator.Transports.TransportConfiguration tc = null;

			// The server's mode is converted by numeric value, so the transport enum needs a
			// member with the same number for every server mode.
			Brabefen.Replicator.Transports.Interfaces.TransportMode mode =
				(Brabefen.Replicator.Transports.Interfaces.TransportMode)Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.TransportMode), ((int)TransportMode).ToString());

			// A transport of another mode is removed, so switching from BITS to SFTP replaces the
			// configuration rather than editing it.
			if (this.RepServer.Transports.Count > 0 && this.RepServer.Transports[0].TransportMode != mode)
			{
				this.RepServer.Transports.Remove(this.RepServer.Transports[0]);
			}

			if (this.RepServer.Transports.Count == 0)
			{
				tc = this.RepServer.Transports.Add(mode);
			}

			// Read from the collection in both cases, so tc is the first transport whether it was
			// just added or already existed.
			tc = this.RepServer.Transports[0];
			tc.EnablePauseDuringRetry = this.RepServer.EnablePauseConnection;
			tc.Priority = this.RepServer.Priority;
			tc.ExpectedSpeed = this.RepServer.ExpectedSpeed;
			tc.ActualSpeed = this.RepServer.ActualSpeed;
			tc.RemoteVirtualServerID = this.RepServer.RemoteVirtualServerID;

			switch (TransportMode)
			{
				case Lorvevex.Replicator.Server.TransportMode.BITS:
					#region - BITS -
					((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).Address = this.txtDNSName.Text;
					try
					{
						((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).Port = Convert.ToInt32(this.txtPort.Text);
					}
					catch (FormatException)
					{
					}
					((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).enablePaused = tc.EnablePauseDuringRetry;
					((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).Protocol = this.cbProtocol.SelectedValue;
					((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).Domain = this.txtDomain.Text;
					((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).UserName = this.txtUserName.Text;
					// As in savePage, a box that IsPasswordMask accepts leaves the stored secret
					// unchanged.
					if (!IsPasswordMask(this.txtPassword.Text))
					{
						((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).Password = this.txtPassword.Text;
					}
                    if (!IsPasswordMask(this.txtPassPhrase.Text))
                    {
                        ((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).PassPhrase = this.txtPassPhrase.Text;
                    }
					((Brabefen.Replicator.Transports.ProtocolConfigurations.BITSTransportProtocolConfiguration)tc.ProtocolConfiguration).Kerberos = this.chkKerberos.Checked;
					break;
					#endregion - BITS -

				case Lorvevex.Replicator.Server.TransportMode.SFTP:
					#region - SFTP -
					#region - local transport settings -
					((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).ServerUserName = this.txtSFTPLocalUserName.Text;
				    // Only the chosen credential is kept on the local side. Choosing password
				    // clears the stored public key, and choosing public key clears the stored
				    // password. A masked password box leaves the stored password in place.
				    if (this.radLocalAuthenticationTypePassword.Checked)
				    {
				        if (!IsPasswordMask(this.txtSFTPLocalPassword.Text))
				        {
				            ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).ServerPassword = this.txtSFTPLocalPassword.Text;
				        }
				        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).ServerPublicKey = string.Empty;
				    }
				    else
				    {
                        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).ServerPublicKey = this.txtSFTPLocalPublicKey.Text;
                        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).ServerPassword = string.Empty;
				    }
			        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).ImportPath = this.txtSFTPImportPath.Text;
				    #endregion - local transport settings -

					#region - remote transport settings -
					((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).Host = this.txtSFTPHost.Text;
					try
					{
						((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).Port = Convert.ToInt32(this.txtSFTPPort.Text);
					}
					catch (FormatException)
					{
					}

					((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).UserName = this.txtSFTPUserName.Text;
				    // The remote side follows the same rule, with the private key in place of the
				    // public key.
				    if (this.radAuthenticationTypePassword.Checked)
				    {
				        if (!IsPasswordMask(this.txtSFTPPassword.Text))
                        {
                            ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).Password = this.txtSFTPPassword.Text;
				        }
                        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).PrivateKey = string.Empty;
				    }
				    else
				    {
                        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).PrivateKey = this.txtSFTPPrivateKey.Text;
                        ((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).Password = string.Empty;
				    }

					if (!IsPasswordMask(this.txtSFTPPassPhrase.Text))
					{
						((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).PassPhrase = this.txtSFTPPassPhrase.Text;
					}
					((Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)tc.ProtocolConfiguration).PutPath = this.txtSFTPPutPath.Text;
					#endregion - remote transport settings -

					#region - status transport settings -
					tc.EnableLogInterpreting = this.chkEnableLogParsing.Checked;
					tc.LogImportPath = this.txtLogParsingPath.Text;
					// The interpreter type is recorded only when log parsing is on. Turning it off
					// leaves any earlier type name in place.
					if (tc.EnableLogInterpreting)
						tc.LogInterpreterAssemblyQualifiedName = typeof(Brabefen.Replicator.Transports.LogInterpreters.LogInterpreters.XMLLogInterpreter).AssemblyQualifiedName;
				    #endregion - status transport settings -

                    tc.ConfigurationType = Brabefen.Replicator.Transports.Configurations.Interfaces.ConfigurationType.None;
                    tc.NotificationType = Brabefen.Replicator.Transports.Notifications.Interfaces.NotificationType.None;
					break;
					#endregion - SFTP -
			}

			// These three are copied from RepServer, where savePage has already placed the form
			// values. They are converted by numeric value, like the mode above, and apply to every
			// transport mode.
			tc.ProtocolConfiguration.VerbosityLevel = (Brabefen.Replicator.Transports.Interfaces.VerbosityLevel)Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.VerbosityLevel), ((int)this.RepServer.Verbosity).ToString());
			tc.ProtocolConfiguration.TransportPriority = (Brabefen.Replicator.Transports.Interfaces.TransportPriority)Enum.Parse(typeof(Brabefen.Replicator.Transports.Interfaces.TransportPriority), ((int)this.RepServer.TransportPriority).ToString());
			tc.ProtocolConfiguration.MaxRetryCount = this.RepServer.MaxRetryCount;
		}

		#endregion - savePage -

		#endregion - Page Methods -

		#region - Event Handlers -

		#region - Replication Groups -

		/// <summary>
		/// Moves the selected items from the available list to the selected list as the same
		/// ListItem objects. Removal waits for a second loop because changing the list inside its
		/// own foreach would throw.
		/// </summary>
		protected void btnAddGroup_Click(object sender, EventArgs e)
		{
			ArrayList removals = new ArrayList();

			foreach (ListItem item in this.lbAvailableGroups.Items)
			{
				if (item.Selected)
				{
					removals.Add(item);

					item.Selected = false;
					this.lbSelectedGroups.Items.Add(item);
				}
			}

			// Each moved item was deselected first, so it does not arrive already selected in the
			// other list.
			foreach (ListItem item in removals)
			{
				this.lbAvailableGroups.Items.Remove(item);
			}
		}

		protected void btnRemoveGroup_Click(object sender, EventArgs e)
		{
			ArrayList removals = new ArrayList();

			foreach (ListItem item in this.lbSelectedGroups.Items)
			{
				if (item.Selected)
				{
					removals.Add(item);

					item.Selected = false;
					this.lbAvailableGroups.Items.Add(item);
				}
			}

			foreach (ListItem item in removals)
			{
				this.lbSelectedGroups.Items.Remove(item);
			}
		}
		#endregion - Replication Groups -

		/// <summary>
		/// Switches the visible sections when the transport dropdown changes, without loading any
		/// stored values. A value no case matches leaves the page as it is.
		/// </summary>
		protected void cbTransport_SelectedIndexChanged(object sender, EventArgs e)
		{
			switch ((Lorvevex.Replicator.Server.TransportMode)Enum.Parse(typeof(Lorvevex.Replicator.Server.TransportMode), this.cbTransport.SelectedValue))
			{
				case Lorvevex.Replicator.Server.TransportMode.BITS:
				    this.InputFormSectionAdvancedGlobalTransport.Visible = true;
					this.setTransportBITS();
					break;
				case Lorvevex.Replicator.Server.TransportMode.SFTP:
                    this.InputFormSectionAdvancedGlobalTransport.Visible = true;
				    this.setTransportSFTP();
						break;
				case Lorvevex.Replicator.Server.TransportMode.Offline:
				    this.InputFormSectionAdvancedGlobalTransport.Visible = false;
					this.setTransportOffline();
					break;
				case Lorvevex.Replicator.Server.TransportMode.Gateway:
				    this.InputFormSectionAdvancedGlobalTransport.Visible = false;
					this.setTransportGateway();
					break;
				default:
					break;
			}
			this.HideDCCompression(this.cbTransport.SelectedItem.Value);
		}

        /// <summary>
        /// SFTP hides the RDC option and its threshold and shows the alternative compression
        /// description. Every other transport shows both.
        /// </summary>
        private void HideDCCompression(string TransportType)
        {
            if (TransportType != Lorvevex.Replicator.Server.TransportMode.SFTP.ToString())
            {
                this.InputFormControlRDCThreshold.Visible = true;
                this.radCompressionRDC.Visible = true;
                this.InputFormSectionCompression.Description = this.GetString("TRANSPORT_COMPRESSION_DESCRPTION");
            }
            else
            {
                this.InputFormControlRDCThreshold.Visible = false;
                this.radCompressionRDC.Visible = false;
                this.InputFormSectionCompression.Description = this.GetString("TRANSPORT_COMPRESSION_DESCRPTION_OFF");
            }
        }

        /// <summary>
        /// Tests the secondary connection using the form values. It validates the URL and user
        /// name, copies the form onto RepServer without saving, runs the secondary test and reports
        /// the outcome in an alert.
        /// </summary>
        protected void btnSecondaryTestConnection_Click(object sender, EventArgs e)
		{
			string message = string.Empty;

			if (this.ValidateSecondaryConnectionData())
			{
				try
				{
					// Save is false, so the server is not stored and savePage never throws
					// RemoteTestFailed here. Only its validation errors can reach the catch below.
					this.savePage(false);
					string connectionErrorMessage;
					bool connectionResult = false;
					bool testFailed = false;
					this.RepServer.TestSecondaryCommunication(true, out connectionErrorMessage, out connectionResult, true);

					// The virtual directory check runs only after a successful connection with
					// Normal verbosity. It may overwrite both the result and the error message,
					// and if it throws, TEST_CONNECTION_ERROR is shown instead.
					if (connectionResult && (Lorvevex.Replicator.Server.VerbosityLevel)Enum.Parse(typeof(Lorvevex.Replicator.Server.VerbosityLevel), this.cbVerbosity.SelectedValue) == Lorvevex.Replicator.Server.VerbosityLevel.Normal)
					{
						try
						{
							this.RepServer.TestVirtualDirectories(out connectionErrorMessage, out connectionResult);
						}
						catch (Exception ex)
						{
							ReplicatorException.LogWarningException(ex);
							testFailed = true;
						}
					}

					if (!testFailed)
					{
						message = this.GetString("CONNECTION_TEST");
						if (connectionResult)
						{
							message += this.GetString("SUCCEEDED");
							message += this.GetString("TEST_CONNECTIVITY_HEADER_MSG", new object[] { this.RepServer.ReplicationHandlerUrl});
						}
						else
						{
							message += this.GetString("FAILED");
							message += this.GetString("UNABLE_TO_CONNECT_REMOTE_WEB_APP_POSSIBLE_SOLUTIONS");
							message += this.GetString("TEST_CONNECTIVITY_HEADER_MSG_Error", new object[] { this.RepServer.ReplicationHandlerUrl, this.RepServer.Domain, this.RepServer.SecondaryUsername });
						}

						if (!connectionResult)
						{
							// Backslashes in the error text are doubled before it goes into the
							// alert message. Example: a\b becomes a\\b.
							connectionErrorMessage = connectionErrorMessage.Replace("\\", "\\\\");
							message += this.GetString("ERR_MSG", new object[] { connectionErrorMessage });
						}
					}
					else
					{
						message = this.GetString("TEST_CONNECTION_ERROR");
					}
				}
				catch (ReplicatorException rex)
				{
					// Known validation messages from savePage are shown as the alert. Any other
					// ReplicatorException is rethrown unchanged.
					if (rex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_ALREADY_EXISTS")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_URL_ALREADY_EXISTS")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISMATCH")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_REQUIRED")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISSING")))
					{
						message = rex.Message;
					}
					else
					{
						throw;
					}
				}

				if (!string.IsNullOrEmpty(message))
				{
					this.generateAlert(message);
				}
			}

		}

		/// <summary>
		/// Same flow as the secondary test, run against the primary address and credentials checked
		/// by ValidateConnectionData. The failure text uses the primary user name.
		/// </summary>
		protected void btnTestConnection_Click(object sender, EventArgs e)
		{
			string message = string.Empty;

			if (this.ValidateConnectionData())
			{
				try
				{
					this.savePage(false);
					string connectionErrorMessage;
				    bool connectionResult = false;
					bool testFailed = false;

				    // The result and error text come back through out parameters. An empty error
				    // message is only read when the result is false.
				    this.RepServer.TestCommunication(true, out connectionErrorMessage, out connectionResult, true);

					if (connectionResult && (Lorvevex.Replicator.Server.VerbosityLevel)Enum.Parse(typeof(Lorvevex.Replicator.Server.VerbosityLevel), this.cbVerbosity.SelectedValue) == Lorvevex.Replicator.Server.VerbosityLevel.Normal)
					{
						try
						{
							this.RepServer.TestVirtualDirectories(out connectionErrorMessage, out connectionResult);
						}
						catch (Exception ex)
						{
							ReplicatorException.LogWarningException(ex);
							testFailed = true;
						}
					}

					if (!testFailed)
					{
						message = this.GetString("CONNECTION_TEST");
						if (connectionResult)
						{
							message += this.GetString("SUCCEEDED");
							message += this.GetString("TEST_SUCCESSFUL_CONNECTIVITY_HEADER_MSG", new object[]{this.RepServer.ReplicationHandlerUrl});
						}
						else
						{
							message += this.GetString("FAILED");
							message += this.GetString("UNABLE_TO_CONNECT_REMOTE_WEB_APP_POSSIBLE_SOLUTIONS");
							message += this.GetString("TEST_CONNECTIVITY_HEADER_MSG", new object[]{this.RepServer.ReplicationHandlerUrl, this.RepServer.Domain, this.RepServer.UserName});
						}

						if (!connectionResult)
						{
							connectionErrorMessage = connectionErrorMessage.Replace("\\", "\\\\");
							message += this.GetString("ERR_MSG", new object[] { connectionErrorMessage });
						}
					}
					else
					{
						message = this.GetString("TEST_CONNECTION_ERROR");
					}
				}
				catch (ReplicatorException rex)
				{
					if (rex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_ALREADY_EXISTS")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_URL_ALREADY_EXISTS")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_CONNECTION_NAME_NOT_SPECIFIED")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_INVALID_VALUE_FOR_RETRY_COUNT")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISMATCH")) || 
						rex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_REQUIRED")) ||
						rex.Message.Contains(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISSING")))
					{
						message = rex.Message;
					}
					else
					{
						throw;
					}
				}

				if (!string.IsNullOrEmpty(message))
				{
					this.generateAlert(message);
				}
			}
		}

		/// <summary>
		/// Tests the SFTP settings without any input validation. It copies the form onto RepServer,
		/// builds an SFTP transport from it in memory, runs the SFTP test and shows the outcome in
		/// an alert.
		/// </summary>
		protected void btnSftpTestConnection_Click(object sender, EventArgs e)
		{
		    string message = string.Empty;
		    this.savePage(false);
            string connectionErrorMessage;
            bool connectionResult = false;
            bool testFailed = false;

            // Builds the SFTP transport directly, because savePage(false) stops before the save
            // block that normally calls generateTransport.
            generateTransport(Lorvevex.Replicator.Server.TransportMode.SFTP);

		    // Unlike the other test buttons, savePage here sits outside any try, so its validation
		    // errors reach the caller rather than an alert.
		    this.RepServer.SftpTestCommunication(false, out connectionErrorMessage, out connectionResult, true);

            if (connectionResult && (Lorvevex.Replicator.Server.VerbosityLevel)Enum.Parse(typeof(Lorvevex.Replicator.Server.VerbosityLevel), this.cbVerbosity.SelectedValue) == Lorvevex.Replicator.Server.VerbosityLevel.Normal)
            {
                testFailed = true;
            }

            if (!testFailed)
            {
				message = this.GetString("CONNECTION_TEST");
				if (connectionResult)
				{
					message += this.GetString("SUCCEEDED");
				}
				else
				{
					message += this.GetString("FAILED");
					message += this.GetString("UNABLE_TO_CONNECT_REMOTE_WEB_APP_POSSIBLE_SOLUTIONS");
				}
			    message += this.GetString("TEST_CONNECTIVITY_HEADER_MSG", new object[] {this.RepServer.ReplicationHandlerUrl, this.RepServer.Domain, this.RepServer.UserName});

				if (!connectionResult)
				{
				    connectionErrorMessage = connectionErrorMessage.Replace("\\", "\\\\");
				    message += this.GetString("ERR_MSG", new object[] { connectionErrorMessage });
				}
            }
            else
            {
                message = this.GetString("TEST_CONNECTION_ERROR");
            }

		    if (!string.IsNullOrEmpty(message))
		    {
		        this.generateAlert(message);
		    }
		}

		/// <summary>
		/// Validates according to the chosen transport before saving. BITS and Gateway need valid
		/// address, port, domain and user. SFTP needs a local account name that no other connection
		/// uses. Other transports are saved without page validation.
		/// </summary>
		protected void btnSubmit_Click(object sender, EventArgs e)
		{
			Lorvevex.Replicator.Server.TransportMode transport = (Lorvevex.Replicator.Server.TransportMode)Enum.Parse(typeof(Lorvevex.Replicator.Server.TransportMode), this.cbTransport.SelectedValue);

			if (transport == Lorvevex.Replicator.Server.TransportMode.BITS || transport == Lorvevex.Replicator.Server.TransportMode.Gateway)
			{
				if (this.ValidateConnectionData())
				{
					this.RedirectConnectionPage();
				}
			}
			else if (transport == Lorvevex.Replicator.Server.TransportMode.SFTP)
			{
				if (this.ValidateSFTPConnectionName())
				{
					this.RedirectConnectionPage();
				}
			}
			else 
			{
				this.RedirectConnectionPage();
			}
		}

		/// <summary>
		/// Saves through addServer and redirects to the connections list. A RemoteTestFailed error
		/// becomes the add-anyway confirm box, and any other ReplicatorException becomes an alert.
		/// </summary>
		private void RedirectConnectionPage()
		{
			try
			{	
				this.addServer();

				SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageConnections.aspx", SPRedirectFlags.UseSource, this.Context);
			}
			catch (ReplicatorException rex)
			{
				// RemoteTestFailed marks a failed remote test. The user is offered a forced add through the
				// confirm box instead of a plain error.
				if (rex.Number == ReplicatorException.ErrorNumber.RemoteTestFailed)
				{
					// The ConfirmAdd name is posted back with the answer, and Page_Load uses it to
					// run the forced save.
					this.mbConfirm.confirm(ResourceText.GetString("FORCE_ADD_SERVER", rex.Message), MessageBoxes.ConfirmAdd.ToString());
				}
				else
				{
					this.generateAlert(rex.Message);
				}
			}
		}

		/// <summary>
		/// Checks the secondary URL, then the secondary user name, alerting the first failure.
		/// Example: a relative URL fails with SECONDARY_URL_BAD_FORMAT before the user name is
		/// checked.
		/// </summary>
		private bool ValidateSecondaryConnectionData()
		{
			bool result = true;
			string message = string.Empty;

			if (!IsValidURL(this.txtSecondaryUrl.Text))
			{
				result = false;
				message = ResourceText.GetString("SECONDARY_URL_BAD_FORMAT");
			}

			if (result)
			{
				if (!string.IsNullOrEmpty(this.txtSecondaryUsername.Text))
				{
					if (!IsValidName(this.txtSecondaryUsername.Text, true))
					{
						result = false;
						message = ResourceText.GetString("USER_NAME_CONTAINS_INVALID_CHARACTERS");
					}
				}
				else
				{
					message = ResourceText.GetString("USER_NAME_REQUIRED");
					result = false;
				}
			}

			if (!result && !string.IsNullOrEmpty(message))
			{
				this.generateAlert(message);
			}

			return result;
		}

        public bool IsValidURL(string url)
        {
            bool result = true;
            Uri validatedUri = null;
            if (!System.Uri.TryCreate(url, UriKind.Absolute, out validatedUri) || validatedUri == null)
            {
                result = false;
            }
            return result;
        }
		/// <summary>
		/// Checks address, port, domain and user name in that order, each step only if the previous
		/// passed. Only the first failure is alerted.
		/// </summary>
		private bool ValidateConnectionData()
		{
			bool result = true;
			string message = string.Empty;

			if (!string.IsNullOrEmpty(this.txtDNSName.Text))
			{
				if (!IsValidName(this.txtDNSName.Text, true))
				{
					result = false;
					message = ResourceText.GetString("DNS_NAME_CONTAINS_INVALID_CHARACTERS");
				}
			}
			else
			{
				message = ResourceText.GetString("SERV_ADDR_REQUIRED");
				result = false;
			}

			if (result)
			{
				if (!string.IsNullOrEmpty(this.txtPort.Text))
				{
					string tempString = this.txtPort.Text;
					// The port must be made of digits only, with no range check. Example: "8080"
					// and "99999" pass, while "80a" fails.
					for (int i = 0; i < tempString.Length; i++)
					{
						if (!Char.IsDigit(tempString[i]))
						{
							result = false;
							message = ResourceText.GetString("INVALID_PORT");
							break;
						}
					}
				}
				else
				{
					message = ResourceText.GetString("PORT_REQUIRED");
					result = false;
				}
			}

			if (result)
			{
				if (!string.IsNullOrEmpty(this.txtDomain.Text))
				{
					if (!IsValidName(this.txtDomain.Text, true))
					{
						result = false;
						message = ResourceText.GetString("DOMAIN_CONTAINS_INVALID_CHARACTERS");
					}
				}
				else
				{
					message = ResourceText.GetString("DOMAIN_NAME_REQUIRED");
					result = false;
				}
			}

			if (result)
			{
				if (!string.IsNullOrEmpty(this.txtUserName.Text))
				{
					if (!IsValidName(this.txtUserName.Text, true))
					{
						result = false;
						message = ResourceText.GetString("USER_NAME_CONTAINS_INVALID_CHARACTERS");
					}
				}
				else
				{
					message = ResourceText.GetString("USER_NAME_REQUIRED");
					result = false;
				}
			}

			if (!result && !string.IsNullOrEmpty(message))
			{
				this.generateAlert(message);
			}

			return result;
		}

	    /// <summary>
	    /// Refuses an SFTP connection whose local account name is already used by an SFTP
	    /// connection of any publish server. The comparison ignores case. The match found is
	    /// allowed when it is the server being edited.
	    /// </summary>
	    private bool ValidateSFTPConnectionName()
	    {
            Server existingServerForSftpAccount = null;
            foreach (PublishServer publishServer in this.Replicator.PublishServers)
			{
                foreach (Server server in publishServer.Servers)
				{
                    if (server.Transport == Lorvevex.Replicator.Server.TransportMode.SFTP && server.Transports.Count > 0)
					{
                        Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration protocolConfiguration =
                            (Brabefen.Replicator.Transports.ProtocolConfigurations.SFTPTransportProtocolConfiguration)server.Transports[0].ProtocolConfiguration;
                        // Servers whose transport is SFTP are assumed to hold an SFTP
                        // configuration in their first transport. Example: "ReplicatorSFTPAccount"
                        // matches "replicatorsftpaccount".
                        if (protocolConfiguration != null && this.txtSFTPLocalUserName.Text.Equals(protocolConfiguration.ServerUserName, StringComparison.InvariantCultureIgnoreCase))
						{
                            existingServerForSftpAccount = server;
                            break;
						}
					}
				}

                if (existingServerForSftpAccount != null)
                    break;
			}

            // Editing the connection that already owns the account passes. Any other match alerts
            // and blocks the save.
            if (existingServerForSftpAccount != null && this.RepServer.ServerID != existingServerForSftpAccount.ServerID)
			{
                this.generateAlert(ResourceText.GetString("ERROR_CREATING_SFTP_CONNECTION"));
				return false;
			}

	        return true;
	    }

		/// <summary>
		/// Accepts letters, digits, underscore, hyphen and backslash, and the dot when includeDot
		/// is true. Example: "corp\svc.user" passes with includeDot true, while "a b" fails on the
		/// space. An empty string passes, which is why callers check for empty text first.
		/// </summary>
		private bool IsValidName(string name, bool includeDot)
		{
			string ValidInput = name;

			for (int i = 0; i < ValidInput.Length; i++)
			{
				char chr = ValidInput[i];
				// The nested ifs reject a character only when it fails every allowance: not a
				// letter, digit, underscore or hyphen, not an allowed dot, and not a backslash.
				if (!Char.IsLetterOrDigit(chr) && chr != '_' && chr != '-')
					if (includeDot == false || chr != '.')
						if (chr != '\\')
							return false;
			}

			return true;
		}

		/// <summary>
		/// Stores everything with savePage(true) and then redirects. Its ReplicatorExceptions are
		/// left to the caller, RedirectConnectionPage or the forced path in Page_Load.
		/// </summary>
		private void addServer()
		{
			this.savePage(true);

			SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageConnections.aspx", SPRedirectFlags.UseSource, this.Context);
		}

		public string PageToRedirectOnCancel
		{
			get	{	return "/_admin/Lorvevex/Replicator/ManageConnections.aspx"; }
		}

		/// <summary>
		/// Warns only when a stored ignore setting is being turned off. Checking the box, or
		/// unchecking one that was never stored, gives no alert.
		/// </summary>
		protected void chkIgnoreRemoteCertValidationWarnings_CheckedChanged(object sender, EventArgs args)
		{
			if (!this.chkIgnoreRemoteCertValidationWarnings.Checked && this.RepServer.IgnoreRemoteServerValidation)
			{
				this.generateAlert(this.GetString("CFGCONN_DISABLE_CERT_WARNING"));
			}
		}
		/// <summary>
		/// Compared against the same stored IgnoreRemoteServerValidation as the primary box, so
		/// both boxes trigger the same warning.
		/// </summary>
		protected void chkSecondaryIgnoreRemoteCertValidationWarnings_CheckedChanged(object sender, EventArgs args)
		{
			if (!this.chkSecondaryIgnoreRemoteCertValidationWarnings.Checked && this.RepServer.IgnoreRemoteServerValidation)
			{
				this.generateAlert(this.GetString("CFGCONN_DISABLE_CERT_WARNING"));
			}
		}

		/// <summary>
		/// Enables both package password boxes only while encryption is checked, matching what
		/// loadPage sets up.
		/// </summary>
		protected void chkEnablePackagePassword_CheckedChanged(object sender, EventArgs args)
		{
			this.txtPackagePassword.Enabled = this.chkEnablePackagePassword.Checked;
			this.txtPackagePasswordRetype.Enabled = this.chkEnablePackagePassword.Checked;
			// Keeps the section expanded after the postback, so the boxes just enabled stay in
			// view.
			this.InputFormSectionAdvancedProcessing.Collapsed = false;
		}

		/// <summary>
		/// Enables the log path box with the checkbox and fills an empty path from the import path,
		/// using the same "/Reports" rule as loadTransportSFTP.
		/// </summary>
		protected void chkEnableLogParsing_CheckedChanged(object sender, EventArgs args)
		{
			this.txtLogParsingPath.Enabled = this.chkEnableLogParsing.Checked;
			if (this.chkEnableLogParsing.Checked && string.IsNullOrEmpty(this.txtLogParsingPath.Text))
				this.txtLogParsingPath.Text = this.txtSFTPImportPath.Text.TrimEnd('/') + "/Reports";
		}

	    #region - Available Replication Groups -
		/// <summary>
		/// Direction for the next sort of the available groups, kept in view state. It defaults to
		/// "Descending", so the first click sorts Z to A.
		/// </summary>
		protected string AvailSortDirection
		{
			get
			{
				if (this.ViewState["AvailSortDirection"] != null)
				{
					return this.ViewState["AvailSortDirection"].ToString();
				}

				return "Descending";
			}
			set { this.ViewState["AvailSortDirection"] = value; }
		}
		/// <summary>
		/// Sorts the available groups by text in the current direction, rebinds them, shows the
		/// matching arrow, then flips the direction for the next click. Example: B, A, C sorts
		/// first to C, B, A and then to A, B, C. Lists with fewer than two items are left alone and
		/// the direction is not flipped.
		/// </summary>
		protected void btnAvailSort_Click(object sender, EventArgs e)
		{
			if (this.lbAvailableGroups.Items.Count > 1)
			{
				List<string> items = new List<string>();

				foreach (ListItem li in this.lbAvailableGroups.Items)
				{
					items.Add(li.Text);
				}

				// Descending reverses ordinary string comparison by negating its result.
				Comparison<string> comparison = delegate(string a, string b)
				{
					return (this.AvailSortDirection.Equals("Ascending") == true) ? a.CompareTo(b) : (a.CompareTo(b) * -1);
				};

				items.Sort(comparison);

				List<ListItem> sorteditems = new List<ListItem>();

				foreach (string item in items)
				{
					// Each sorted text is mapped back to its ListItem, so the group Id values
					// travel with the names when the list is rebound.
					sorteditems.Add(this.lbAvailableGroups.Items.FindByText(item));
				}

				this.lbAvailableGroups.DataSource = sorteditems;
				this.lbAvailableGroups.DataTextField = "Text";
				this.lbAvailableGroups.DataValueField = "Value";
				this.lbAvailableGroups.DataBind();

				this.btnAvailGrpSort.Text = this.GetString("CFGCONN_AVAIL_REP_GRP_FIELD") + "    ";

				switch (this.AvailSortDirection)
				{
					case "Ascending":
						this.btnAvailGrpSort.Text += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Asc\" BORDER=0 />";
						break;
					case "Descending":
						this.btnAvailGrpSort.Text += "<img src=\"/_layouts/images/sortdown.gif\" alt=\"Desc\" BORDER=0 />";
						break;
					default:
						break;
				}

                // The direction is flipped only after the arrow is drawn, so the icon shows the
                // order just applied.
                this.ToggleAvailSortDirection();
			}
		}
		/// <summary>
		/// Swaps Ascending and Descending in view state and returns the new value. Any other stored
		/// text is left as it is.
		/// </summary>
		protected string ToggleAvailSortDirection()
		{
			switch (this.AvailSortDirection)
			{
				case "Ascending":
					this.AvailSortDirection = "Descending";
					break;
				case "Descending":
					this.AvailSortDirection = "Ascending";
					break;
				default:
					break;
			}
			return this.AvailSortDirection;
		}
		#endregion - Available Replication Groups -

		#region - Selected Replication Groups -
		/// <summary>
		/// Direction for the next sort of the selected groups, kept separately from the available
		/// list's direction.
		/// </summary>
		protected string SelectSortDirection
		{
			get
			{
				if (this.ViewState["SelectSortDirection"] != null)
				{
					return this.ViewState["SelectSortDirection"].ToString();
				}

				return "Descending";
			}
			set { this.ViewState["SelectSortDirection"] = value; }
		}
		/// <summary>
		/// Same sort-and-toggle behaviour as btnAvailSort_Click, applied to the selected groups.
		/// </summary>
		protected void btnSelectSort_Click(object sender, EventArgs e)
		{
			if (this.lbSelectedGroups.Items.Count > 1)
			{
				List<string> items = new List<string>();

				foreach (ListItem li in this.lbSelectedGroups.Items)
				{
					items.Add(li.Text);
				}

				Comparison<string> comparison = delegate(string a, string b)
				{
					return (this.SelectSortDirection.Equals("Ascending") == true) ? a.CompareTo(b) : (a.CompareTo(b) * -1);
				};

				items.Sort(comparison);

				List<ListItem> sorteditems = new List<ListItem>();

				foreach (string item in items)
				{
					sorteditems.Add(this.lbSelectedGroups.Items.FindByText(item));
				}

				this.lbSelectedGroups.DataSource = sorteditems;
				this.lbSelectedGroups.DataTextField = "Text";
				this.lbSelectedGroups.DataValueField = "Value";
				this.lbSelectedGroups.DataBind();

				this.btnSelectGrpSort.Text = this.GetString("CFGCONN_SELECT_REP_GRP_FIELD") + "    ";

				switch (this.SelectSortDirection)
				{
					case "Ascending":
						this.btnSelectGrpSort.Text += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Asc\" BORDER=0 />";
						break;
					case "Descending":
						this.btnSelectGrpSort.Text += "<img src=\"/_layouts/images/sortdown.gif\" alt=\"Desc\" BORDER=0 />";
						break;
					default:
						break;
				}

                this.ToggleSelectSortDirection();
			}
		}
		protected string ToggleSelectSortDirection()
		{
			switch (this.SelectSortDirection)
			{
				case "Ascending":
					this.SelectSortDirection = "Descending";
					break;
				case "Descending":
					this.SelectSortDirection = "Ascending";
					break;
				default:
					break;
			}
			return this.SelectSortDirection;
		}
		#endregion - Selected Replication Groups -

		/// <summary>
		/// The threshold box is editable only while RDC compression is chosen, matching loadPage.
		/// </summary>
		protected void radCompression_CheckedChanged(object sender, EventArgs e)
		{
			if (this.radCompressionRDC.Checked)
			{
				this.txtRDCThreshold.Enabled = true;
			}
			else
			{
				this.txtRDCThreshold.Enabled = false;
			}

			// Changes to control should keep open/collapsed section open ...
			this.InputFormSectionAdvancedTransportBITS.Collapsed = false;
		}

		/// <summary>
		/// Enables the count box for the specified-count entry and keeps the section expanded after
		/// the postback.
		/// </summary>
		protected void lbRetryType_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.lbRetryType.SelectedValue == Lorvevex.Replicator.Server.INFINITERETRYCOUNT.ToString())
			{
				this.txtRetryCount.Enabled = false;
			}
			else
			{
				this.txtRetryCount.Enabled = true;
			}
            this.InputFormSectionAdvancedGlobalTransport.Collapsed = false;
		}

		/// <summary>
		/// Switches the remote SFTP credential controls. Password enables only the password box,
		/// and private key enables the key box, file picker and upload button.
		/// </summary>
		protected void radAuthenticationType_CheckedChanged(object sender, EventArgs e)
		{
		    if (this.radAuthenticationTypePassword.Checked)
		    {
                this.txtSFTPPassword.Enabled = true;
                this.txtSFTPPrivateKey.Enabled = false;
                this.fileUploadPrivateKey.Enabled = false;
                this.btnUploadPrivateKey.Enabled = false;
		    } else {

                this.txtSFTPPassword.Enabled = false;
                this.txtSFTPPrivateKey.Enabled = true;
                this.fileUploadPrivateKey.Enabled = true;
                this.btnUploadPrivateKey.Enabled = true;
		    }
		}

        /// <summary>
        /// Same switch for the local SFTP credential, with the public key controls.
        /// </summary>
        protected void radLocalAuthenticationType_CheckedChanged(object sender, EventArgs e)
        {
            if (this.radLocalAuthenticationTypePassword.Checked)
            {
                this.txtSFTPLocalPassword.Enabled = true;
                this.txtSFTPLocalPublicKey.Enabled = false;
                this.fileUploadLocalPublicKey.Enabled = false;
                this.btnUploadLocalPublicKey.Enabled = false;
            }
            else
            {
                this.txtSFTPLocalPassword.Enabled = false;
                this.txtSFTPLocalPublicKey.Enabled = true;
                this.fileUploadLocalPublicKey.Enabled = true;
                this.btnUploadLocalPublicKey.Enabled = true;
            }
        }

        /// <summary>
        /// Reads the uploaded public key file as text into the key box. An I/O or argument failure
        /// leaves the content empty and produces the empty-file alert.
        /// </summary>
        protected void btnUploadLocalPublicKey_OnClick(object sender, EventArgs e)
        {
            if (this.fileUploadLocalPublicKey.HasFile)  {
                string content = string.Empty;
                try
                {
                    using (StreamReader stream = new StreamReader(this.fileUploadLocalPublicKey.PostedFile.InputStream))
                    {
                        content = stream.ReadToEnd();
                    }
                }
                catch (IOException)
                {

                }
                catch (ArgumentException)
                {

                }
                // The length limit is checked before the empty check. Example: a 1200-character
                // file exceeds the 1000-character limit, alerts with its file name, and leaves the
                // box unchanged.
                if (content.Length > MAX_SFTP_PUBLIC_KEY_LENGTH)
                {
                    generateAlert(ResourceText.GetString("ERR_UPLOADING_SFTP_PUBLIC_KEY_FILE_MAX_LENGTH_EXCEEDED", this.fileUploadLocalPublicKey.FileName));
                    return;
                }

                if (string.IsNullOrEmpty(content))
                {
                    generateAlert(ResourceText.GetString("ERR_UPLOADING_SFTP_KEY_FILE"));
                    return;
                }

                this.txtSFTPLocalPublicKey.Text = content;
            }
        }

		/// <summary>
		/// Same flow for the remote private key, with the 10000-character limit.
		/// </summary>
		protected void btnUploadPrivateKey_OnClick(object sender, EventArgs e)
		{
			if (this.fileUploadPrivateKey.HasFile)
			{
				string content = string.Empty;

				try
				{
					using (StreamReader stream = new StreamReader(this.fileUploadPrivateKey.PostedFile.InputStream))
					{
						content = stream.ReadToEnd();
					}
				}
				catch (IOException)
				{

				}
				catch (ArgumentException)
				{

				}

				// Example: a 12000-character file is refused with its file name named in the
				// alert, and the key box keeps its earlier content.
				if (content.Length > MAX_SFTP_PRIVATE_KEY_LENGTH)
				{
					this.generateAlert(ResourceText.GetString("ERR_UPLOADING_SFTP_PRIVATE_KEY_FILE_MAX_LENGTH_EXCEEDED", this.fileUploadPrivateKey.FileName));
					return;
				}

				if (string.IsNullOrEmpty(content))
				{
					this.generateAlert(ResourceText.GetString("ERR_UPLOADING_SFTP_KEY_FILE"));
					return;
				}

				this.txtSFTPPrivateKey.Text = content;
			}
		}

		/// <summary>
		/// Index 1 is the disabled choice. It disables the pause retry and duration boxes together
		/// with the verbosity dropdown, as loadBaseTransport does.
		/// </summary>
		protected void enablePauseConnection_SelectedIndexChanged(object sender, EventArgs e)
		{
            this.InputFormSectionAdvancedGlobalTransport.Collapsed = false;
			if (this.enablePauseConnection.SelectedIndex == 1)
			{
				this.txtPauseRetryCount.Enabled = false;
				this.txtPauseDuration.Enabled = false;
				this.cbVerbosity.Enabled = false;
			}
			else
			{
				this.txtPauseRetryCount.Enabled = true;
				this.txtPauseDuration.Enabled = true;
				this.cbVerbosity.Enabled = true;
			}
		}

		#endregion - Event Handlers -
	}
}
