using System;
using System.Collections.Generic;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Alerts.Channels;

namespace Brabefen.KPI.Alerts.Triggers
{
  /*
   * A trigger that represents the result status of a KPI instance having changed from one state to another (eg. Pass to Warning).
   * 
   * When PreviousState and NewState are empty, any status change will warrant an alert. 
   * When only one of them is specified, any status change from/to the specified state will warrant an alert.
   * However, when one of the states is specified, it does not warrant an alert based on that paramater alone. The other must also be true.
   * 
   */

  [Serializable]
	public class StateChangeKPIAlertTrigger : KPIAlertTriggerBase
	{
    //Can be a comma delimited set.
    private List<KPIStatus> _previousStateList = new List<KPIStatus>();
    private string _previousState = String.Empty;
    /// <summary>
    /// The string form is rebuilt from the parsed list on every read, so "Pass, Fail" reads back as
    /// "Pass,Fail"; an empty string means any state.
    /// </summary>
    [ExportSettings] public string PreviousState
    {
      get
      {
        if (_previousStateList != null)
        {
          _previousState = String.Join(",", _previousStateList.ConvertAll(delegate(KPIStatus x) { return x.ToString(); }).ToArray());
        }
        return _previousState;
      }
      set
      {
        // The list is cleared before parsing, so a value with an unknown name throws from
        // Enum.Parse after the old set is already lost.
        _previousStateList.Clear();
        if (value.Trim() != "")
        {
          // Items are not trimmed and matching is case-sensitive, so " Fail" with a leading space
          // fails to parse.
          foreach (string status in value.Split(','))
          {
            _previousStateList.Add((KPIStatus)Enum.Parse(typeof(KPIStatus), status));
          }
        }
        _previousState = value; 
      }

    }

    //Can be a comma delimited set.
    private List<KPIStatus> _newStateList = new List<KPIStatus>();
    private string _newState = String.Empty;
    /// <summary>
    /// Same rules as PreviousState: a comma-separated list of KPIStatus names, where empty matches
    /// any new state.
    /// </summary>
    [ExportSettings] public string NewState
    {
      get
      {
        if (_newStateList != null)
        {
          _newState = String.Join(",", _newStateList.ConvertAll(delegate(KPIStatus x) { return x.ToString(); }).ToArray());
        }
        return _newState;
      }
      set
      {
        _newStateList.Clear();
        if (value.Trim() != "")
        {
          foreach (string status in value.Split(','))
          {
            _newStateList.Add((KPIStatus)Enum.Parse(typeof(KPIStatus), status));
          }
        }
        _newState = value;
      }

    }

    public bool NewStateContains(KPIStatus status)
    {
      return _newStateList.Contains(status);
    }

    public bool PreviousStateContains(KPIStatus status)
    {
      return _previousStateList.Contains(status);
    }



    public StateChangeKPIAlertTrigger()
    {

    }

    /// <summary>
    /// True only when a previous result exists, the status actually changed, and both state filters
    /// accept the old and new status. A first result with no predecessor never alerts.
    /// </summary>
    public override bool Evaluate(IKPIResultant PreviousKPIResult, IKPIResultant NewKPIResult)
    {
      if (PreviousKPIResult != null)
      {
        // NewKPIResult is dereferenced here, so it must not be null when a previous result exists.
        if (PreviousKPIResult.Status != NewKPIResult.Status)
        {
          //Trigger will evaluate to true
          if (PreviousState == null || PreviousState.Length == 0 || (PreviousStateContains(PreviousKPIResult.Status)))
          {
            if (NewState == null || NewState.Length == 0 || (NewStateContains(NewKPIResult.Status)))
            {
              return true;
            }
          }

        }
      }

      return false;
    }


  }
}
