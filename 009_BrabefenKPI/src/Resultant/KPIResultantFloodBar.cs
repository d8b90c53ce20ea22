using System;
using System.Runtime.Serialization;

namespace Brabefen.KPI.Resultant
{
    /// <summary>
    /// Result carrying a value and a maximum for a flood bar. The data contract names are the
    /// serialized names, so renaming them changes the wire format.
    /// </summary>
    [Serializable]
    [DataContract(Name = "KPIResultantFloodBarType1", Namespace = "http://www.brabefen.example/Schemas/KPIResultant/1.0")]
    public class KPIResultantFloodBarType1 : KPIResultantType1
    {
        #region private fields

        /// <summary>
        /// These initializers only apply to constructed instances. DataContractSerializer bypasses
        /// constructors and initializers, so a member missing from the data stays 0.
        /// </summary>
        [DataMember(Name = "FloodValue")]
        double _floodValue = double.MinValue;
        [DataMember(Name = "FloodMax")]
        double _floodMax = double.MaxValue;
        #endregion

        #region Constructors

        /// <summary>
        /// A Flood Bar result containing named values representing a 
        /// maximum and value to be indicated on a Graphical representation.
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
        /// <param name="FloodValue">Flood value from the kpi result.</param>
        /// <param name="FloodMax">Max value from the kpi result.</param>
        public KPIResultantFloodBarType1(string Name, Guid ID, KPIStatus Status, 
            string AdditionalInfo, string EvaluationLocation, DateTime ResultExpiry, 
            double FloodValue, double FloodMax)
            : base(Name, ID, Status, AdditionalInfo, EvaluationLocation, ResultExpiry)
        {
            this.FloodValue = FloodValue;
            this.FloodMax = FloodMax;
        }



        #endregion

        #region Functions

        /// <summary>
        /// The amount of progress indicated by the Flood.
        /// </summary>
        public double FloodValue
        {
            get { return _floodValue; }
            set { _floodValue = value; }
        }

        /// <summary>
        /// The maximum value of the Flood.
        /// </summary>
        public double FloodMax
        {
            get { return _floodMax; }
            set { _floodMax = value; }
        }

        /// <summary>
        /// The amount of progress indicated by the Flood as a percent of the max.
        /// </summary>
        public int FloodPercentage
        {
            get
            {
                // Both values zero gives 0 instead of 0/0. Otherwise the ratio is truncated toward
                // zero: 30 of 120 gives 25, 2 of 3 gives 66, and 150 of 100 gives 150.
                if (FloodValue == 0 && FloodMax == 0)
                    return 0;
                else
                    return (int)((FloodValue / FloodMax) * 100.0);
            }
        }
        #endregion
    }

    /// <summary>
    /// A KPIResultant Flood Bar with named columns representing a 
    /// maximum and value indicated on a Graphical representation.
    /// </summary>
    [Serializable]
    [DataContract(Name = "KPIResultantFloodBarType2", Namespace = "http://www.brabefen.example/Schemas/KPIResultant/1.0")]
    public class KPIResultantFloodBarType2 : KPIResultantFloodBarType1
    {
        #region private fields
        /// <summary>
        /// Type2 adds one string column to the flood bar data.
        /// </summary>
        [DataMember(Name = "StringColumn1")]
        string _stringColumn1 = string.Empty;
        #endregion

        #region Constructors

        /// <summary>
        /// A Flood Bar result containing named columns representing a 
        /// maximum and value indicated on a Graphical representation.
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
        /// <param name="FloodValue">Flood value from the kpi result.</param>
        /// <param name="FloodMax">Max value from the kpi result.</param>
        /// <param name="StringColumn1">First string column from the kpi result.</param>
        public KPIResultantFloodBarType2(string Name, Guid ID, KPIStatus Status, string AdditionalInfo, string EvaluationLocation, DateTime ResultExpiry, double FloodValue, double FloodMax, string StringColumn1)
            : base(Name, ID, Status, AdditionalInfo, EvaluationLocation, ResultExpiry, FloodValue, FloodMax)
        {
            this.StringColumn1 = StringColumn1;
        }



        #endregion

        #region Functions

        /// <summary>
        /// The string in the first column.
        /// </summary>
        public string StringColumn1
        {
            get { return _stringColumn1; }
            set { _stringColumn1 = value; }
        }


        #endregion
    }
}
