/*
 * Looks up a solution in the local SharePoint farm and reports Pass only when it is deployed. If
 * the solution has web application resources, it must also be deployed to the web application of
 * URL. Evaluate picks the solution by SolutionId unless that is Guid.Empty, and otherwise by
 * SolutionName. It then runs three checks in order, and each failing case writes its own message.
 * Any exception, such as a malformed URL, yields Fail.
 */
using System;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Configuration;
using Microsoft.SharePoint.Administration;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks that a solution (by SolutionId, else by SolutionName) is deployed in the farm and,
    /// when it holds web application resources, to the web application of URL: passes when it
    /// is, fails when it is missing or not deployed there.
    /// </summary>
    [Serializable]
    public class SolutionDeploymentKPI : SPKPIBase, ISolutionConfigurationKPI
    {
        #region Fields
        private string _solutionName = string.Empty;
        private string _friendlySolutionName = string.Empty;
        private Guid _solutionId = Guid.Empty;
        #endregion Fields

        #region Constructors
        public SolutionDeploymentKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public string SolutionName
        {
            get { return _solutionName; }
            set { _solutionName = value; }
        }

        [ExportSettings]
        public string FriendlySolutionName
        {
            get { return _friendlySolutionName; }
            set { _friendlySolutionName = value; }
        }

        [ExportSettings]
        public Guid SolutionId
        {
            get { return _solutionId; }
            set { _solutionId = value; }
        }
        #endregion Public Properties

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo;
                // The label used in messages falls back from FriendlySolutionName to SolutionName,
                // and then to the text of SolutionId.
                string name = !string.IsNullOrEmpty(this.FriendlySolutionName) ? this.FriendlySolutionName
                    : !string.IsNullOrEmpty(this.SolutionName) ? this.SolutionName : this.SolutionId.ToString();

                try
                {
                    // A SolutionId other than Guid.Empty takes precedence, so SolutionName is
                    // ignored whenever an id is set.
                    SPSolution solution = this.SolutionId != Guid.Empty ? SPFarm.Local.Solutions[this.SolutionId] : SPFarm.Local.Solutions[this.SolutionName];

                    if (solution == null)
                    {
                        // A null lookup result is reported as the solution being absent from the
                        // farm.
                        _KPIStatus = KPIStatus.Fail;
                        additionalInfo = string.Format("The solution {0} is not in the farm.", name);
                    }
                    else if (!solution.Deployed)
                    {
                        _KPIStatus = KPIStatus.Fail;
                        additionalInfo = string.Format("The solution {0} is not deployed.", name);
                    }
                    else if (solution.ContainsWebApplicationResource && !solution.DeployedWebApplications.Contains(SPWebApplication.Lookup(new Uri(this.URL))))
                    {
                        // Reached only when the solution has web application resources and the web
                        // application found for URL is not among its deployments. A solution
                        // without such resources passes on farm deployment alone, and URL is never
                        // parsed for it.
                        _KPIStatus = KPIStatus.Fail;
                        additionalInfo = string.Format("The solution {0} is not deployed to {1}.", name, this.URL);
                    }
                    else
                    {
                        // The pass message names URL even when the solution holds no web
                        // application resources and URL played no part in the check.
                        _KPIStatus = KPIStatus.Pass;
                        additionalInfo = string.Format("The solution {0} is deployed to {1}.", name, this.URL);
                    }
                }
                catch (Exception x)
                {
                    // new Uri throws on an empty or relative URL, and that lands here as Fail,
                    // together with any error reading the farm.
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The deployment of the solution {0} could not be read: {1}", name, x.Message);
                }

                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods
    }
}
