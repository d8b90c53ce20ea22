using System;
using System.Runtime.Serialization;

namespace Brabefen.KPI.Resultant
{

    #region KPIResultantType1
    /// <summary>
    /// Simple <see cref="IKPIResultant"/> where every property should
    /// be supplied at construction.
    /// </summary>
    [Serializable]
    [DataContract(Name = "KPIResultantType1", Namespace = "http://www.brabefen.example/Schemas/KPIResultant/1.0")]
    public class KPIResultantType1 : IKPIResultant
    {
        #region private fields
        [DataMember(Name = "Name")]
        string _name = string.Empty;
        [DataMember(Name = "Id")]
        Guid _Id = Guid.Empty;
        [DataMember(Name = "Status")]
        KPIStatus _status;
        [DataMember(Name = "AdditionalInfo")]
        protected string _additionalInfo = string.Empty;
        [DataMember(Name = "EvaluationLocation")]
        protected string _evaluationLocation = string.Empty;
        [DataMember(Name = "InformationURL")]
        protected string _informationURL = string.Empty;
        [DataMember(Name = "Recommendation")]
        protected string _recommendation = string.Empty;
        [DataMember(Name = "EvaluatedOn")]
        protected DateTime _evaluatedOn = DateTime.MinValue;
        [DataMember(Name = "ResultExpiry")]
        protected DateTime _resultExpiry = DateTime.MinValue;
        [DataMember(Name = "Hidden")]
        bool _hidden;
        #endregion

        #region constructors

        /// <summary>
        /// Constructs a KPIResultantType1 without an information URL.
        /// </summary>
        public KPIResultantType1(string Name, Guid ID, KPIStatus Status, string AdditionalInfo,
            string EvaluationLocation, DateTime ResultExpiry)
            : this(Name, ID, Status, AdditionalInfo, EvaluationLocation, ResultExpiry, string.Empty)
        {

        }

        /// <summary>
        /// Constructs a KPIResultantType1 with the associated properties.
        /// </summary>
        /// <param name="Name">The name of the KPI that generated this result.</param>
        /// <param name="ID">The ID of the KPI that generated this result.</param>
        /// <param name="Status">The result status of the KPI run.</param>
        /// <param name="AdditionalInfo">Additional information gathered by the 
        /// KPI.</param>
        /// <param name="EvaluationLocation">The location where the KPI Rule evaluation 
        /// took place.</param>
        /// <param name="ResultExpiry">The date/time that the result returned here are no 
        /// longer considered valid (ei, agent not running for some reason).</param>
        /// <param name="InformationURL">The URL providing more information
        /// as to the nature of this alert.</param>
        public KPIResultantType1(string Name, Guid ID, KPIStatus Status, string AdditionalInfo,
            string EvaluationLocation, DateTime ResultExpiry, string InformationURL)
            : this(Name, ID, Status, AdditionalInfo, EvaluationLocation, ResultExpiry, InformationURL, false)
        {
            // Runs after the eight-argument constructor, which has already set Hidden to false.
            // EvaluatedOn is read from the clock again here.
            this.Name = Name;
            this._Id = ID;
            this._status = Status;
            this._additionalInfo = AdditionalInfo;
            this._evaluationLocation = EvaluationLocation;
            this._resultExpiry = ResultExpiry;
            this._informationURL = InformationURL;

            this._evaluatedOn = DateTime.Now;
        }
        /// <summary>
        /// Constructs a KPIResultantType1 with the associated properties.
        /// </summary>
        /// <param name="Name">The name of the KPI that generated this result.</param>
        /// <param name="ID">The ID of the KPI that generated this result.</param>
        /// <param name="Status">The result status of the KPI run.</param>
        /// <param name="AdditionalInfo">Additional information gathered by the 
        /// KPI.</param>
        /// <param name="EvaluationLocation">The location where the KPI Rule evaluation 
        /// took place.</param>
        /// <param name="ResultExpiry">The date/time that the result returned here are no 
        /// longer considered valid (ei, agent not running for some reason).</param>
        /// <param name="InformationURL">The URL providing more information
        /// as to the nature of this alert.</param>
        /// <param name="Hidden">To Hide KPI from Getting Stored in DB</param>
        public KPIResultantType1(string Name, Guid ID, KPIStatus Status, string AdditionalInfo,
            string EvaluationLocation, DateTime ResultExpiry, string InformationURL, bool Hidden)
        {
            this.Name = Name;
            this._Id = ID;
            this._status = Status;
            this._additionalInfo = AdditionalInfo;
            this._evaluationLocation = EvaluationLocation;
            this._resultExpiry = ResultExpiry;
            this._informationURL = InformationURL;
            this._hidden = Hidden;

            this._evaluatedOn = DateTime.Now;
        }

        #endregion

        #region IKPIResultant Members

        /// <summary>
        /// The name of the KPI that generated this result.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The ID of the KPI that generated this result.
        /// </summary>
        public Guid Id
        {
            get { return _Id; }
        }

        /// <summary>
        /// The result status of the KPI run.
        /// </summary>
        public KPIStatus Status
        {
            get
            {
                // An expired result permanently becomes Fail and gets an expiry message in
                // AdditionalInfo. The change survives a later extension of ResultExpiry, and only
                // this path changes the status after construction.
                if (IsExpired)
                {
                    _status = KPIStatus.Fail;
                    _additionalInfo = string.Format("The result for KPI '{0}' has expired. Ensure the Brabefen Replicator Service is running to continue KPI processing.", Name);
                }
                return _status;
            }
        }

        /// <summary>
        /// Additional information gathered by the KPI that executed this rule.
        /// </summary>
        public string AdditionalInfo
        {
            // The expiry message only appears here after Status has been read.
            get { return _additionalInfo; }
        }

        /// <summary>
        /// The location where the KPI Rule evaluation took place.
        /// </summary>
        public string EvaluationLocation
        {
            get { return _evaluationLocation; }
        }

        /// <summary>
        /// The URL containing more information about this result.
        /// </summary>
        public string InformationURL
        {
            get { return _informationURL; }
        }

        /// <summary>
        /// To hide KPI from getting stored in Db
        /// </summary>
        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        /// <summary>
        /// Additional recommendation.
        /// </summary>
        public string Recommendation
        {
            get { return _recommendation; }
            set { _recommendation = value; }
        }
        /// <summary>
        /// whether the KPI result has expired(if an expiration is set.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // DateTime.MinValue means no expiry. The comparison uses local DateTime.Now, so
                // ResultExpiry is expected in local time. With an expiry of 10:00, the result
                // counts as expired from just after 10:00, not at exactly 10:00.
                if (ResultExpiry != DateTime.MinValue)
                    if (DateTime.Now > ResultExpiry)
                    {
                        return true;
                    }
                return false;
            }
        }

        /// <summary>
        /// Gets the date and time this result was made.
        /// </summary>
        public DateTime EvaluatedOn
        {
            get { return _evaluatedOn; }
            set { _evaluatedOn = value; }
        }

        /// <summary>
        /// Gets or sets the expiration date and time of this result.
        /// </summary>
        public DateTime ResultExpiry
        {
            get { return _resultExpiry; }
            set { _resultExpiry = value; }
        }

        #endregion
    }
    #endregion
}
