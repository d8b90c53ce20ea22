/*
 * Defines the alert-trigger contract and its abstract base. A trigger is tied to a KPI by KpiId
 * and decides in Evaluate whether the change from a previous to a new result warrants an alert. It
 * also holds the channels to notify.
 */
using System;

using Brabefen.KPI.Utilities;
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

  [Serializable]
  public abstract class KPIAlertTriggerBase : IKPIAlertTrigger
  {
    private Guid _id = Guid.Empty;
    private string _name = String.Empty;

    /// <summary>
    /// Starts as an empty channel collection, whose SendAlert forwards to every channel it holds.
    /// </summary>
    private IKPIAlertChannel _kpiAlertChannels = new KPIAlertChannelCollection();
    
    public Guid KpiId { get; set; }
    public Guid Id
    {
      get
      {
        return _id;
      }
    }

    [ExportSettings] public string Name
    {
      get
      {
        return _name;
      }
      set
      {
        _name = value;
      }
    }

    public IKPIAlertChannel KPIAlertChannels
    {
      get
      {
        return _kpiAlertChannels;
      }
      set
      {
        _kpiAlertChannels = value;
      }
		}
		
    public abstract bool Evaluate(IKPIResultant PreviousKPIResult, IKPIResultant NewKPIResult);
  }
}
