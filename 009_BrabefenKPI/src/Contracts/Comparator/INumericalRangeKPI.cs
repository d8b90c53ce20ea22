/*
 * Contract for KPIs carrying integer minimum and maximum thresholds.
 */
using Brabefen.KPI.Resultant;

namespace Brabefen.KPI.Contracts.Comparator
{
	public interface INumericalRangeKPI
    {
		int MinimumThreshold { get; set;}
		int MaximumThreshold { get; set;}
    }
}
