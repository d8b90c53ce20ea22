/*
 * Sends an email alert when a KPI result set gets worse between two evaluations. ProcessAlerts
 * does nothing unless farm reporting addresses are configured. It fires on a change from Pass to
 * Warning or Fail, or from Warning to Fail, and renames the farm-level sets to the farm's friendly
 * name. It then either logs that SMTP settings are missing or sends the email.
 * prepareEmailAlertChannelConfigurationString builds the channel's XML configuration from
 * recipients, sender, SMTP host, subject and the embedded template.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Alerts;
using Brabefen.KPI.Alerts.Triggers;
using Brabefen.KPI.Alerts.Channels;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.KPI.EnterpriseReporting
{
	public class ReplicatorKPIEnterpriseAlerting
	{
		/// <summary>
		/// This From address is used when no outbound sender address is configured.
		/// </summary>
		internal const string KPI_ALERT_EMAIL_SENDER_EMAIL_ADDRESS = "ReplicatorAdminAlert@noreply.local";

		// location of KPI email alert templates within assembly
		internal const string REP_KPI_ALERT_EMAIL_TEMPLATE_EMBED_NAMESPACE = "Brabefen.Replicator.KPI.EnterpriseReporting.EmailTemplates.";

		// name of the KPI alert email template file name
		internal const string REP_KPI_ALERT_DEFAULT_EMAIL_TEMPLATE_FILE_NAME = "DefaultEnterpriseReportingTemplate.txt";

		internal static void ProcessAlerts(KPIResultantSet PreviousKPIResultSet, KPIResultantSet NewKPIResultSet)
		{
			Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
			using (replicator)
			{
				if (replicator.AdministrativeFarmSettings.ReportingEmailAddresses != null && replicator.AdministrativeFarmSettings.ReportingEmailAddresses.Count > 0)
				{
					IKPIResultant OldKPIResult = PreviousKPIResultSet;
					IKPIResultant NewKPIResult = NewKPIResultSet;

					// An alert is raised if either trigger matches. Pass to Fail matches this one
					// and Warning to Fail matches the next, while a recovery such as Fail to Pass
					// matches neither.
					StateChangeKPIAlertTrigger kpiAlertTriggerStatusWarmningOrFail = new StateChangeKPIAlertTrigger();
					kpiAlertTriggerStatusWarmningOrFail.PreviousState = KPIStatus.Pass.ToString();
					kpiAlertTriggerStatusWarmningOrFail.NewState = KPIStatus.Warning.ToString() + "," + KPIStatus.Fail.ToString();

					StateChangeKPIAlertTrigger kpiAlertTriggerStatusFail = new StateChangeKPIAlertTrigger();
					kpiAlertTriggerStatusFail.PreviousState = KPIStatus.Warning.ToString();
					kpiAlertTriggerStatusFail.NewState = KPIStatus.Fail.ToString();

					bool alertEvaluation = kpiAlertTriggerStatusWarmningOrFail.Evaluate(OldKPIResult, NewKPIResult) || kpiAlertTriggerStatusFail.Evaluate(OldKPIResult, NewKPIResult);
					if (alertEvaluation)
					{
						// Only these two set names are renamed. The rename changes NewKPIResult
						// itself, so the sent alert shows the farm friendly name, or the machine
						// name when none is set.
						if (NewKPIResult.Name.Equals(ResourceText.GetString("CURRENT_FARM_ADMINISTRATOR_KPI_SET_NAME")) || NewKPIResult.Name.Equals(ResourceText.GetString(("REPLICATOR_KPI_SET_STATUS_NAME"))))
						{
							// Change the KPI Set name for Current Farm Administrators and Replicator
							string farmFriendlyName = !string.IsNullOrEmpty(replicator.FarmFriendlyName) ? replicator.FarmFriendlyName : Environment.MachineName;
							NewKPIResult.Name = farmFriendlyName;
						}

						if (string.IsNullOrEmpty(replicator.OutboundSMTPAddress))
						{
							ReplicatorException.LogException("Replicator KPI Enterprise Alerting", ResourceText.GetString("EMAIL_SETTINGS_MISSING_FOR_REPLICATOR_KPI_ALERT_EMAIL"), ReplicatorException.Level.Information, true);
						}
						else
						{
							EmailKPIAlertChannel emailKPIAlert = new EmailKPIAlertChannel();
							// The configuration is built after the rename, so the subject uses the
							// renamed set name.
							emailKPIAlert.ChannelConfiguration = prepareEmailAlertChannelConfigurationString(NewKPIResult);
							// A send failure is logged as an error rather than rethrown, so
							// ProcessAlerts returns normally.
							try
							{
								emailKPIAlert.SendAlert(NewKPIResult);
							}
							catch (Exception ex)
							{
								ReplicatorException.LogException(ex, "Replicator KPI Enterprise Alerting", ResourceText.GetString("COULD_NOT_SEND_REPLICATOR_KPI_ALERT_EMAIL_PLZ_VERIFY_VS_EMAIL_SETTINGS"), ReplicatorException.Level.Error);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns only the Configuration element's outer XML; the element is serialized on its own
		/// and is never appended to the document.
		/// </summary>
		private static string prepareEmailAlertChannelConfigurationString(IKPIResultant NewKPIResult)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement configElem = doc.CreateElement("Configuration");

			Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
			using (replicator)
			{
				// Recipients are joined with semicolons, so three configured addresses give one
				// attribute holding three entries with two separators.
				configElem.Attributes.Append(doc.CreateAttribute("To")).Value = String.Join(";", replicator.AdministrativeFarmSettings.ReportingEmailAddresses.ToArray());
				string senderAddress = !string.IsNullOrEmpty(replicator.OutboundMailSenderAddress) ? replicator.OutboundMailSenderAddress : KPI_ALERT_EMAIL_SENDER_EMAIL_ADDRESS;
				configElem.Attributes.Append(doc.CreateAttribute("From")).Value = senderAddress;
				configElem.Attributes.Append(doc.CreateAttribute("OutboundSMTPAddress")).Value = replicator.OutboundSMTPAddress;
			}

			// A set that still carries the Replicator status set name is named in the subject by
			// its evaluation location instead.
			string name = (!NewKPIResult.Name.Equals(ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_NAME")) ? NewKPIResult.Name : NewKPIResult.EvaluationLocation);

			configElem.Attributes.Append(doc.CreateAttribute("Subject")).Value = ResourceText.GetString("KPI_RESULTS_REPLICATION_EMAIL_ALERT_SUBJECT", name);

			string htmlTemplateString = string.Empty;
			Assembly assembly = Assembly.GetExecutingAssembly();
			string templateFilename = REP_KPI_ALERT_EMAIL_TEMPLATE_EMBED_NAMESPACE + REP_KPI_ALERT_DEFAULT_EMAIL_TEMPLATE_FILE_NAME;
			// If reading throws FileNotFoundException or IOException, the error is logged and
			// htmlTemplateString stays empty, so the alert goes out with an empty CDATA body.
			try
			{
				Stream stream = assembly.GetManifestResourceStream(templateFilename);
				StreamReader reader = new StreamReader(stream);
				htmlTemplateString = reader.ReadToEnd();
			}
			catch (FileNotFoundException fnfe)
			{
				ReplicatorException.LogException(fnfe, "Replicator KPI Enterprise Alerting", ResourceText.GetString("KPI_RESULTS_EMAIL_ALERT_ERR_UNABLE_TO_FIND_TEMPLATE", templateFilename), ReplicatorException.Level.Error);
			}
			catch (IOException ioe)
			{
				ReplicatorException.LogException(ioe, "Replicator KPI Enterprise Alerting", ResourceText.GetString("KPI_RESULTS_EMAIL_ALERT_ERR_UNABLE_TO_READ_FILE", templateFilename), ReplicatorException.Level.Error);
			}

			XmlCDataSection cdataSection = doc.CreateCDataSection(htmlTemplateString);
			configElem.AppendChild(cdataSection);

			return configElem.OuterXml;
		}
	}
}
