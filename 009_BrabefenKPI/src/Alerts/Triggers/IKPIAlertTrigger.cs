/*
 * Declares a trigger that is tied to one KPI by id, has a name and alert channels, and judges a
 * previous and a new KPI result through Evaluate.
 */
using System;

using Brabefen.KPI.Resultant;
using Brabefen.KPI.Alerts.Channels;

namespace Brabefen.KPI.Alerts.Triggers
{
	public interface IKPIAlertTrigger
	{
		Guid Id { get; }
		Guid KpiId { get; set; }
		string Name { get; set; }
		IKPIAlertChannel KPIAlertChannels { get; set; }
		
		bool Evaluate(IKPIResultant PreviousKPIResult, IKPIResultant NewKPIResult);
	}
}
