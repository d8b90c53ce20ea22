/*
 * Makes every KPI result change alert-worthy. Evaluate ignores both results and returns true, so
 * the trigger collection sends each new result to this trigger's channels.
 */
using System;
using Brabefen.KPI.Alerts.Channels;
using Brabefen.KPI.Utilities;

namespace Brabefen.KPI.Alerts.Triggers
{
    [Serializable]
    public class AlwaysSendKPIAlertTrigger : KPIAlertTriggerBase
    {

        #region constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public AlwaysSendKPIAlertTrigger()
            : base()
        {
            
        }

        #endregion

        public override bool Evaluate(Resultant.IKPIResultant PreviousKPIResult, Resultant.IKPIResultant NewKPIResult)
        {
            return true;
        }
    }
}
