/*
 * Checks one processing flag on a single publish server and reports it as a KPI.
 * PackageProcessingSettings picks the flag: event capture reads CaptureEvents, and
 * inbound/outbound processing reads ProcessQueueItems. A true flag gives Pass. A false flag, or a
 * ReplicatorException thrown while reading it, gives Warning with a message naming the setting and
 * the URL. The plural WebApplicationsPackageProcessingSettingsKPI creates one of these per
 * SharePoint publish server and copies URL and setting into it.
 */
using System;

using System.Security.Principal;

using Microsoft.SharePoint;

using Lorvevex.Replicator.Utilities;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI.Utilities;
using Brabefen.Replicator.KPI.Contracts;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
    [Serializable()]
    public class WebApplicationPackageProcessingSettingsKPI : ReplicatorKPIBase, IWebApplicationProcessingKPI, IConfigurationKPI
    {
        #region Constant Variables
        #endregion

        #region Constructors

        public WebApplicationPackageProcessingSettingsKPI()
            : base()
        {
            this._name = ResourceText.GetString("WEB_APP_PACKAGE_PROCESSING_SETTINGS_KPI_NAME");
            this._description = ResourceText.GetString("WEB_APP_PACKAGE_PROCESSING_SETTINGS_KPI_DESC");
        }

        #endregion

        #region Instance Variables

        /// <summary>
        /// Selects which publish server flag Evaluate reads; it is exported with the KPI settings.
        /// </summary>
        private WebApplicationPackageProcessingSettings _packageProcessingSettings;
        #endregion

        #region Properties

        [ExportSettings()]
        public WebApplicationPackageProcessingSettings PackageProcessingSettings
        {
            get { return _packageProcessingSettings; }
            set { _packageProcessingSettings = value; }
        }

        #endregion

        #region Override Methods

        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;
            // When the predicate rejects this KPI, nothing is evaluated, the status stays as it
            // was, and null is returned.
            if (shouldEvaluate(this))
            {
                string message = string.Empty;
                try
                {
                    // A setting value matching neither case leaves this false, so it is reported
                    // as a Warning.
                    bool settingValue = false;
                    switch (this.PackageProcessingSettings)
                    {
                        case WebApplicationPackageProcessingSettings.EventCapture:
                            settingValue = this.PublishServer.CaptureEvents;
                            break;
                        case WebApplicationPackageProcessingSettings.InboundOutboundPackageProcessing:
                            settingValue = this.PublishServer.ProcessQueueItems;
                            break;
                    }

                    if (settingValue)
                        this._KPIStatus = KPIStatus.Pass;
                    else
                    {
                        this._KPIStatus = KPIStatus.Warning;
                        // The message shows the StringEnum display value of the setting, while the
                        // exception path below uses the enum's ToString name.
                        message = ResourceText.GetString("WEB_APP_PACKAGE_PROCESSING_SETTINGS_KPI_STATUS_WARNING", StringEnum.GetStringValue(this.PackageProcessingSettings), this.URL);
                    }
                }
                catch (ReplicatorException ex)
                {
                    // Only ReplicatorException is turned into a Warning; any other exception
                    // leaves Evaluate without a result.
                    this._KPIStatus = KPIStatus.Warning;
                    message = ResourceText.GetString("WEB_APP_PACKAGE_PROCESSING_SETTINGS_KPI_STATUS_WARNING_EXCEPTION", (this.PackageProcessingSettings).ToString(),
                        this.URL, ex.Message);
                }
                // Called after _KPIStatus is decided and before the resultant is built, because
                // the resultant reads Status and ResultExpiry.
                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, message, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }

        public override void Resolve()
        {
        }

        /// <summary>
        /// Formats name, URL, the setting's display value and the current status through a resource
        /// template.
        /// </summary>
        public override String ToString()
        {
            return ResourceText.GetString("WEB_APP_PACKAGE_PROCESSING_SETTINGS_KPI_OUTPUT"
                                                    , Name, URL, StringEnum.GetStringValue(PackageProcessingSettings), Status.ToString());
        }
        #endregion

        #region Methods

        #endregion

        #region Event Handlers
        #endregion
    }
}
