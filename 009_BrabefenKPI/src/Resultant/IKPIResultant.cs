/*
 * Contract for one KPI evaluation result: its status, location, details and expiry data. Alert
 * placeholders read five of its values.
 */
using System;
using Brabefen.KPI.Resultant;
using System.Xml.Serialization;

namespace Brabefen.KPI.Resultant
{
  public interface IKPIResultant
  {
    string Name { get; set; }
    Guid Id{ get; }

    KPIStatus Status { get;}

    string EvaluationLocation { get; }
    string AdditionalInfo { get; }
    string InformationURL { get;}
    string Recommendation { get; set; }
    
    
    DateTime EvaluatedOn { get; set; }
    DateTime ResultExpiry { get; set;}
    bool IsExpired { get;}
    bool Hidden { get; set; }
  }
  
}
