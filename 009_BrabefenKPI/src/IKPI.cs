/*
 * Core KPI contract, plus the status and result-type enums shared by KPIs and their results.
 */
using System;
using Brabefen.KPI.Resultant;
using System.Xml.Serialization;

namespace Brabefen.KPI
{
	/// <summary>
	/// Unknown is 0, so an unset status reads as Unknown.
	/// </summary>
	public enum KPIStatus
	{
		Unknown,
		Pass,
		Warning,
		Fail
	}
	
	public enum KPIResultantType
    {
		KPIResultantType1,
		KPIResultantFloodBarType1,
		KPIResultantFloodBarType2
		
    }
	
	public interface IKPI
	{
		bool Enabled {get;set;}
		Guid Id {get;}
		string OwnerId {get; set;}
    	Guid ContainerId { get; set; }
		string Name { get; set;}
		string Description {get;}
		string Recommendation {get; set;}
		KPIResultantType ResultantType {get; set;}
		DateTime LastEvaluated { get; }
		bool TreatFailsAsWarnings { get; set; }
		
		
		 IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate);
		void Resolve();
	}
}
