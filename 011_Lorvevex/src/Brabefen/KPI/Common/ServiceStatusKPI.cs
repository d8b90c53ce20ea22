/*
 * Compares the current state of a Windows service on the local machine with ExpectedState,
 * recording Pass on a match and Fail otherwise. Evaluate reads the state through a
 * ServiceController opened by ServiceName. Any exception, such as the service not being installed,
 * yields Fail with the exception's message. FriendlyName, when set, only replaces ServiceName in
 * the messages.
 */
using System;
using System.ServiceProcess;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks that a Windows service of this machine is in the expected state: passes when it is,
    /// fails when it is in another state or is not installed.
    /// </summary>
    [Serializable]
    public class ServiceStatusKPI : KPIBase, IServiceControlManagerConfigurationKPI
    {
        #region Fields
        private string _serviceName = string.Empty;
        private string _friendlyName = string.Empty;
        private ServiceControllerStatus _expectedState = ServiceControllerStatus.Running;
        #endregion Fields

        #region Constructors
        public ServiceStatusKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public string ServiceName
        {
            get { return _serviceName; }
            set { _serviceName = value; }
        }

        [ExportSettings]
        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; }
        }

        [ExportSettings]
        public ServiceControllerStatus ExpectedState
        {
            get { return _expectedState; }
            set { _expectedState = value; }
        }
        #endregion Public Properties

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo;
                // The display name is used only in messages; the lookup always uses ServiceName.
                string name = string.IsNullOrEmpty(this.FriendlyName) ? this.ServiceName : this.FriendlyName;

                try
                {
                    using (ServiceController service = new ServiceController(this.ServiceName))
                    {
                        // Reading Status is where a missing service surfaces as an exception,
                        // which is why it sits inside the try.
                        ServiceControllerStatus state = service.Status;
                        // Equality is exact: a service in StartPending when Running is expected
                        // fails, as does Running when Stopped is expected.
                        _KPIStatus = state == this.ExpectedState ? KPIStatus.Pass : KPIStatus.Fail;
                        additionalInfo = string.Format("The service {0} is {1} (expected: {2}).", name, state, this.ExpectedState);
                    }
                }
                catch (Exception x)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The state of the service {0} could not be read: {1}", name, x.Message);
                }

                // internalEvaluate runs after _KPIStatus is set, and Status is read only
                // afterwards, for the result.
                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods
    }
}
