/*
 * Rates the physical memory still available on the local machine against two megabyte thresholds.
 * Evaluate reads available and total memory from ComputerInfo, converts bytes to megabytes and
 * maps the available figure to Fail, Warning or Pass. It then builds either a flood bar of used
 * versus total memory or a plain result. Any exception yields Fail.
 */
using System;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Comparator;
using Microsoft.VisualBasic.Devices;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks the physical memory (in MB) still available on this machine: below
    /// MinimumThreshold fails, below MaximumThreshold warns, otherwise passes.
    /// </summary>
    [Serializable]
    public class SystemMemoryUtilizationKPI : KPIBase, INumericalRangeKPI
    {
        #region Fields
        /// <summary>
        /// Left at these defaults, the check reports Warning, since available memory is always
        /// below int.MaxValue megabytes.
        /// </summary>
        private int _minimumThreshold = int.MinValue;
        private int _maximumThreshold = int.MaxValue;
        #endregion Fields

        #region Constructors
        public SystemMemoryUtilizationKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public int MinimumThreshold
        {
            get { return _minimumThreshold; }
            set { _minimumThreshold = value; }
        }

        [ExportSettings]
        public int MaximumThreshold
        {
            get { return _maximumThreshold; }
            set { _maximumThreshold = value; }
        }
        #endregion Public Properties

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo;
                double availableMB = 0;
                double totalMB = 0;

                try
                {
                    ComputerInfo computer = new ComputerInfo();
                    // The byte counts are unsigned, and dividing by a double gives fractional
                    // megabytes: 1,610,612,736 bytes is 1536 MB.
                    availableMB = computer.AvailablePhysicalMemory / (1024.0 * 1024.0);
                    totalMB = computer.TotalPhysicalMemory / (1024.0 * 1024.0);

                    // With Minimum 1024 and Maximum 2048, 1536 MB available warns, exactly 1024
                    // clears the first test and warns, and exactly 2048 passes.
                    if (availableMB < this.MinimumThreshold)
                        _KPIStatus = KPIStatus.Fail;
                    else if (availableMB < this.MaximumThreshold)
                        _KPIStatus = KPIStatus.Warning;
                    else
                        _KPIStatus = KPIStatus.Pass;

                    additionalInfo = string.Format("{0:N0} MB of {1:N0} MB physical memory available on {2}.", availableMB, totalMB, Environment.MachineName);
                }
                catch (Exception x)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The memory of {0} could not be read: {1}", Environment.MachineName, x.Message);
                }

                // internalEvaluate runs after _KPIStatus is set, and Status is read only
                // afterwards, for the result.
                this.internalEvaluate();

                // Only FloodBarType1 gets the figures, as used MB (total minus available) and
                // total MB. Any other type, FloodBarType2 included, gets the plain result. After a
                // failure both figures are 0.
                if (this.ResultantType == KPIResultantType.KPIResultantFloodBarType1)
                    result = new KPIResultantFloodBarType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry, totalMB - availableMB, totalMB);
                else
                    result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods
    }
}
