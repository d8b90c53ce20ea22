/*
 * Holds the common state and evaluation rules for a KPI: identity, name, owner and container,
 * enablement, status and result expiry, many of them marked for XML export and import through
 * ExportableKPIBase. Evaluate returns null here, and subclasses produce the results.
 * internalEvaluate is the shared step that runs after a status is computed; it applies the enabled
 * flag, the fail-as-warning conversion and the default pass. logMessage reaches a tracing type in
 * another assembly purely by reflection.
 */
using System;
using System.Data.SqlTypes;
using System.Reflection;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Configuration;

namespace Brabefen.KPI
{
    [Serializable]
    public class KPIBase : ExportableKPIBase, IKPI, IKPIResultantExpiryKPIConfiguration
    {

        #region Fields
        protected bool _enabled = true;
        protected Guid _id = Guid.Empty;
        protected Guid _containerId = Guid.Empty;
        protected string _ownerId = string.Empty;
        protected string _name = string.Empty;
        protected string _description = string.Empty;
        protected string _recommendation = string.Empty;
        /// <summary>
        /// Starts at SqlDateTime's minimum, so a KPI never evaluated has a very large elapsed time
        /// and passes any evaluation schedule check.
        /// </summary>
        protected DateTime _lastEvaluated = SqlDateTime.MinValue.Value;

        protected bool _treatFailsAsWarnings = false;
        protected KPIResultantType _kpiResultantType;
        protected KPIStatus _KPIStatus = KPIStatus.Unknown;
        /// <summary>
        /// -1 means results never expire; see ResultExpiry.
        /// </summary>
        protected int _minutesUntilExpiry = -1;

        protected string _evaluationLocation = System.Environment.MachineName;
        #endregion Fields

        #region Constructors
        public KPIBase()
            : base()
        {
            // Every new instance gets a fresh Id.
            _id = Guid.NewGuid();
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        [ExportSettings]
        public Guid Id
        {
            get { return _id; }
            internal set { _id = value; }
        }

        [ExportSettings]
        public string OwnerId
        {
            get { return _ownerId; }
            set { _ownerId = value; }
        }

        public Guid ContainerId
        {
            get { return _containerId; }
            set { _containerId = value; }
        }

        [ExportSettings]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Read-only, so it is exported but ImportSettings skips it, because import requires a
        /// writable property.
        /// </summary>
        [ExportSettings]
        public string Description
        {
            get { return _description; }
        }

        [ExportSettings]
        public string Recommendation
        {
            get { return _recommendation; }
            set { _recommendation = value; }
        }

        public DateTime LastEvaluated
        {
            get { return _lastEvaluated; }
        }

        [ExportSettings]
        public Boolean TreatFailsAsWarnings 
        { 
            get { return _treatFailsAsWarnings; }
            set { _treatFailsAsWarnings = value; }
        }

        [ExportSettings]
        public KPIResultantType ResultantType
        {
            get { return _kpiResultantType; }
            set { _kpiResultantType = value; }
        }

        public KPIStatus Status
        {
            get { return _KPIStatus; }
        }

        [ExportSettings]
        public int MinutesUntilExpiry
        {
            get { return _minutesUntilExpiry; }
            set { _minutesUntilExpiry = value; }
        }

        /// <summary>
        /// Absolute expiry time for results, computed on each read. With MinutesUntilExpiry 30 it
        /// is the current local time plus 30 minutes, and with -1 it is DateTime.MinValue.
        /// </summary>
        protected DateTime ResultExpiry 
        {
            get
            {
                DateTime dt = DateTime.MinValue;
                if (this.MinutesUntilExpiry != -1)
                    dt = DateTime.Now.AddMinutes(this.MinutesUntilExpiry);
                return dt;
            }
        }
        #endregion Public Properties


        #region IKPI Interface Methods
        public virtual Brabefen.KPI.Resultant.IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            //although some of the methods are sub classable, we still make them public
            //because of external scenarios, where we explicitly want to run 
            //method at the same exact tiered level.
            return null;
        }

        /// <summary>
        /// Post-processes _KPIStatus after it has been set. A disabled KPI is forced to Unknown,
        /// and its LastEvaluated is not updated. An enabled KPI records the UTC time, turns Fail
        /// into Warning when TreatFailsAsWarnings is set, and turns a remaining Unknown into Pass,
        /// so an enabled KPI with no status yet ends as Pass.
        /// </summary>
        protected void internalEvaluate()
        {
            //the written logic can do as it pleases.
            if (!this.Enabled)
                _KPIStatus = KPIStatus.Unknown;
            else
                _lastEvaluated = DateTime.UtcNow;

            if (this._KPIStatus == KPIStatus.Fail && this.TreatFailsAsWarnings)
                this._KPIStatus = KPIStatus.Warning;


            if (this.Enabled && this._KPIStatus == KPIStatus.Unknown)
                _KPIStatus = KPIStatus.Pass;
        }

        public virtual void Resolve()
        {
        }

        public string EvaluationLocation
        {
            get { return _evaluationLocation; }
            set { _evaluationLocation = value; }
        }

        public string HelpText
        {
            get { return String.Empty; }
        }
        #endregion IKPI Interface Methods

        #region Helper Methods
        /// <summary>
        /// Loads the tracing assembly by name, so a missing assembly makes Assembly.Load throw to
        /// the caller. The type's static ExecutionTrace TraceSwitch is checked, and the five
        /// strings go to its static TraceExecution method only when verbose tracing is on; a
        /// missing type, field or method makes the call do nothing.
        /// </summary>
        protected void logMessage(String Location, String Action, String Details1, String Details2, String Details3)
        {
            Type type = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Utilities.GeneralSettings");

            if (type != null)
            {
                object oGS = type.GetConstructor(new Type[] { }).Invoke(new object[] { });
                FieldInfo ts = type.GetField("ExecutionTrace", BindingFlags.Public | BindingFlags.Static);

                if (ts != null)
                {
                    if (((System.Diagnostics.TraceSwitch)ts.GetValue(oGS)).TraceVerbose)
                    {
                        MethodInfo logger = type.GetMethod("TraceExecution", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) }, null);
                        if (logger != null)
                            logger.Invoke(null, new object[] { Location, Action, Details1, Details2, Details3 });
                    }
                }
            }
        }
        #endregion Helper Methods

        /// <summary>
        /// KPISet.ToString calls this for each child, one line per KPI.
        /// </summary>
        public override string ToString()
        {
            //we need a way of displaying results information regardless of whether or not its a set or a result type
            return string.Format("Name: {0}\t\t  Status: {1}", Name, Status.ToString());
        }
    }
}
