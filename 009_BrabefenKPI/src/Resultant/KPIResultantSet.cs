using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.KPI.Resultant
{
    /// <summary>
    /// Composite result whose status and info are derived from its children. KnownType lists the
    /// concrete child types the serializer can meet in KPIResults; any other child type must also
    /// be declared to serialize.
    /// </summary>
    [Serializable]
    [DataContract(Name = "KPIResultantSet", Namespace = "http://www.brabefen.example/Schemas/KPIResultant/1.0")]
    [KnownType(typeof(KPIResultantType1))]
    [KnownType(typeof(KPIResultantFloodBarType1))]
    [KnownType(typeof(KPIResultantFloodBarType2))]
    public class KPIResultantSet : IKPIResultant, IEnumerable
    {
        #region private fields
        [DataMember(Name = "Name")]
        string _name = string.Empty;
        /// <summary>
        /// Only the six-argument constructor creates this list, and all other constructors chain to
        /// it.
        /// </summary>
        [DataMember(Name = "KPIResults")]
        List<IKPIResultant> _kpiResultantList = null;
        [DataMember(Name = "Id")]
        Guid _id = Guid.Empty;
        [DataMember(Name = "Status")]
        KPIStatus _kpiSetStatus;
        [DataMember(Name = "AdditionalInfo")]
        protected string _additionalInfo = string.Empty;
        [DataMember(Name = "EvaluationLocation")]
        protected string _evaluationLocation = string.Empty;
        [DataMember(Name = "EvaluatedOn")]
        protected DateTime _evaluatedOn = DateTime.MinValue;
        [DataMember(Name = "ResultExpiry")]
        protected DateTime _resultExpiry = DateTime.MinValue;
        [DataMember(Name = "InformationURL")]
        protected string _informationURL = string.Empty;
        [DataMember(Name = "Recommendation")]
        protected string _recommendation = string.Empty;
        [DataMember(Name = "Hidden")]
        bool _hidden;
        #endregion
        #region Constructors
        /// <summary>
        /// Constructs a KPIResultantSet with the specified name.
        /// </summary>
        /// <param name="kpiSetID"></param>
        /// <param name="Name">The name to provide this result set.</param>
        /// <param name="EvaluationLocation">The name of the server that owns
        /// this result set.</param>
        public KPIResultantSet(Guid kpiSetID, string Name, string EvaluationLocation)
            : this(kpiSetID, Name, EvaluationLocation, string.Empty)
        {
        }

        /// <summary>
        /// Constructs a KPIResultantSet with the specified name.
        /// </summary>
        /// <param name="kpiSetID"></param>
        /// <param name="Name">The name to provide this result set.</param>
        /// <param name="EvaluationLocation">The name of the server that owns
        /// this result set.</param>
        /// <param name="InformationURL">The URL providing more information
        /// as to the nature of this result.</param>
        public KPIResultantSet(Guid kpiSetID, string Name, string EvaluationLocation, 
            string InformationURL)
            : this(kpiSetID, Name, EvaluationLocation, DateTime.MinValue, InformationURL) { }

        /// <summary>
        /// Constructs a KPIResultantSet with the specified name.
        /// </summary>
        /// <param name="Name">The name to provide this result set.</param>
        /// <param name="EvaluationLocation">The name of the server that owns
        /// this result set.</param>
        /// <param name="ResultExpiry">The date/time that the result provided is no longer
        /// relevant.</param>
        public KPIResultantSet(Guid kpiSetID, string Name, string EvaluationLocation, DateTime ResultExpiry)
            : this(kpiSetID, Name, EvaluationLocation, ResultExpiry, string.Empty)
        {
        }

        /// <summary>
        /// Constructs a KPIResultantSet with the specified name.
        /// </summary>
        /// <param name="kpiSetID"></param>
        /// <param name="Name">The name to provide this result set.</param>
        /// <param name="EvaluationLocation">The name of the server that owns
        /// this result set.</param>
        /// <param name="ResultExpiry">The date/time that the result provided is no longer
        /// relevant.</param>
        /// <param name="InformationURL">The URL providing more information
        /// as to the nature of this result.</param>
        public KPIResultantSet(Guid kpiSetID, string Name, string EvaluationLocation, DateTime ResultExpiry, string InformationURL)
            : this(kpiSetID, Name, EvaluationLocation, ResultExpiry, InformationURL, false)
        {

        }
        /// <summary>
        /// Constructs a KPIResultantSet with the specified name.
        /// </summary>
        /// <param name="kpiSetID"></param>
        /// <param name="Name">The name to provide this result set.</param>
        /// <param name="EvaluationLocation">The name of the server that owns
        /// this result set.</param>
        /// <param name="ResultExpiry">The date/time that the result provided is no longer
        /// relevant.</param>
        /// <param name="InformationURL">The URL providing more information
        /// as to the nature of this result.</param>
        /// <param name="Hidden"></param>
        public KPIResultantSet(Guid kpiSetID, string Name, string EvaluationLocation, DateTime ResultExpiry, string InformationURL, bool Hidden)
        {
            _kpiResultantList = new List<IKPIResultant>();
            this._id = kpiSetID;
            this._name = Name;
            this._evaluationLocation = EvaluationLocation;
            this._resultExpiry = ResultExpiry;
            this._informationURL = InformationURL;
            this._hidden = Hidden;

            // EvaluatedOn is the local time at construction.
            this._evaluatedOn = DateTime.Now;
        }

        #endregion

        #region IKPIResultant Properties

        /// <summary>
        /// The name to provide this result.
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
            get { return _id; }
        }

        /// <summary>
        /// The result status of the KPI run.
        /// </summary>
        public KPIStatus Status
        {
            get
            {
                //If any sub-evaluation is expired, the entire result is expired.
                if (IsExpired)
                {
                    _kpiSetStatus = KPIStatus.Fail;
                    _additionalInfo = string.Empty;
                }
                return _kpiSetStatus;
            }
            set
            {
                _kpiSetStatus = value;
            }
        }
        /// <summary>
        /// This function will check if any child KPI result is expired or not
        /// </summary>
        /// <returns>bool value - Indicate does any child KPI is expired or not</returns>
        private bool checkChildKPIIsExpired()
        {
            // A set with no children is never expired. Nested sets are checked through their own
            // IsExpired, while this set's own ResultExpiry is not consulted.
            foreach (IKPIResultant childKPIResult in this)
            {
                if (childKPIResult.IsExpired)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Whether any sub-result of this set has expired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return checkChildKPIIsExpired();
            }
        }

        /// <summary>
        /// To hide KPI from getting stored in Database.
        /// </summary>
        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }
        /// <summary>
        /// Additional information gathered by the KPI that executed this rule.
        /// </summary>
        public string AdditionalInfo
        {

            get
            {
                //Get the additional info for the kpi set
                if (string.IsNullOrEmpty(_additionalInfo))
                {
                    foreach (IKPIResultant kpiResult in this)
                    {
                        //get the additional info for this kpi if any is present
                        if (!string.IsNullOrEmpty(kpiResult.AdditionalInfo))
                            _additionalInfo += kpiResult.AdditionalInfo + System.Environment.NewLine;
                    }

                }

                return _additionalInfo;
            }
            set { _additionalInfo = value; }
        }

        /// <summary>
        /// The location where the KPI Rule evaluation took place.
        /// </summary>
        public string EvaluationLocation
        {
            get
            {
                return _evaluationLocation;
            }
            set { _evaluationLocation = value; }
        }

        /// <summary>
        /// The date/time that the result returned here was generated.
        /// </summary>
        public DateTime EvaluatedOn
        {
            get { return _evaluatedOn; }
            set { _evaluatedOn = value; }
        }

        /// <summary>
        /// The date/time that the result returned here are no longer 
        /// considered valid (ei, agent not running for some reason).
        /// </summary>
        public DateTime ResultExpiry
        {
            get { return _resultExpiry; }
            set { _resultExpiry = value; }
        }

        /// <summary>
        /// Gets or sets a URL with information about this KPI.
        /// </summary>
        public string InformationURL
        {
            get { return _informationURL; }
            set { _informationURL = value; }
        }

        /// <summary>
        /// Gets or sets a recommendation for this KPI and its result.
        /// </summary>
        public string Recommendation
        {
            get { return _recommendation; }
            set { _recommendation = value; }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Removes all sub-results from this result set.
        /// </summary>
        public void Clear()
        {
            // Resets the status to Unknown and empties the cached info so that it is rebuilt from
            // future children.
            _kpiSetStatus = KPIStatus.Unknown;
            _additionalInfo = string.Empty;
            _kpiResultantList.Clear();
        }

        /// <summary>
        /// Adds the specified KPI result as a sub-result.
        /// </summary>
        /// <param name="kpiResult">The result to add.</param>
        public void Add(IKPIResultant kpiResult)
        {
            // Adding the same result twice is ignored.
            if (!_kpiResultantList.Contains(kpiResult))
                _kpiResultantList.Add(kpiResult);
        }

        /// <summary>
        /// Removes the specified KPI result.
        /// </summary>
        /// <param name="kpiResultToRemove">The KPI result to remove.</param>
        public void Remove(IKPIResultant kpiResultToRemove)
        {
            _kpiResultantList.Remove(kpiResultToRemove);
        }

        /// <summary>
        /// Sorts the sub items by status.
        /// </summary>
        /// <param name="recursive">Whether or not to also sort the child result sets 
        /// of this result set.</param>
        public void SortByStatus(bool recursive)
        {
            // Sorting ascending and then reversing gives descending KPIStatus order. List.Sort is
            // unstable, so children with equal status have no guaranteed order. Reading a child's
            // Status here can turn an expired child into Fail.
            _kpiResultantList.Sort(delegate(IKPIResultant x, IKPIResultant y) { return x.Status.CompareTo(y.Status); });
            _kpiResultantList.Reverse();
            if (recursive)
            {
                foreach (IKPIResultant r in _kpiResultantList)
                {
                    // Recursion only enters nested result sets.
                    if (r is KPIResultantSet)
                        ((KPIResultantSet)r).SortByStatus(recursive);
                }
            }
        }

        ///<summary>
        ///Move Element at index 0
        ///<param name="kpiResultant">The KPIresultant that will be moved to Index 0</param>
        ///</summary>
        public void MoveElementAtBegin(IKPIResultant kpiResultant)
        {
            // If the result was not present, Remove does nothing and Insert still adds it, so this
            // also acts as an add-at-front.
            _kpiResultantList.Remove(kpiResultant);
            _kpiResultantList.Insert(0, kpiResultant);

        }
        /// <summary>
        /// Accesses a result by index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>The sub-result at the specified index.</returns>
        public IKPIResultant this[int index]
        {
            get { return _kpiResultantList[index]; }
        }

        public IKPIResultant this[string kpiName]
        {
            get
            {
                foreach (IKPIResultant result in _kpiResultantList)
                {
                    // Ordinal, case-sensitive comparison that returns the first match.
                    if (result.Name.Equals(kpiName))
                        return result;
                }
                return null;
            }
        }

        public IKPIResultant this[Guid kpiId]
        {
            get
            {
                foreach (IKPIResultant result in _kpiResultantList)
                {
                    if (result.Id == kpiId)
                        return result;
                }
                return null;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        /// <returns>An <see cref="IEnumerator"/>.</returns>
        public IEnumerator GetEnumerator()
        {
            return _kpiResultantList.GetEnumerator();
        }
        #endregion
    }
}
