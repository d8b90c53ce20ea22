/*
 * Contract for KPIs carrying a single percentage threshold as a double.
 */
using Brabefen.KPI.Resultant;

namespace Brabefen.KPI.Contracts.Comparator
{
  public interface IPercentageKPI
  {
		
		double PercentageThreshold { get; set; }
  }
}
