/*
 * Writes a KPI alert to the Windows Event Log. The source name, entry level and event id are read
 * lazily from attributes of the channel's configuration element, and the message template from a
 * CDATA section in it. SendAlert returns without writing when the source is not registered.
 * Otherwise it fills the template through prepareAlertBody and writes one entry.
 */
using System;
using System.Xml;
using System.Diagnostics;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;


namespace Brabefen.KPI.Alerts.Channels
{
  [Serializable]
  public class WindowsEventLogKPIAlertChannel : KPIAlertChannelBase
  {
		
    /// <summary>
    /// Null means the level has not been resolved yet; the getter replaces it with a concrete level
    /// on the first read.
    /// </summary>
    [NonSerialized]
    private EventLogEntryType? _eventLogMessageLevel = null;
    [NonSerialized]
		private string _eventSourceName = String.Empty;
		/// <summary>
		/// Unlike the other caches, the template and event id are serialized, so they survive a
		/// round trip without the XML being read again.
		/// </summary>
		private string _eventLogMessageTemplate = String.Empty;
		/// <summary>
		/// -1 marks the id as unread. A missing attribute returns 0, which is then cached and not
		/// read again.
		/// </summary>
		private int _eventLogEventID = -1; 
	
		public WindowsEventLogKPIAlertChannel() : base()
		{
			
		}
		
		public string EventSourceName
    {
			get
      {
        if (String.IsNullOrEmpty(_eventSourceName) && ChannelConfigurationAsXml != null)
        {
          _eventSourceName = retrieveSettingFromChannelConfigurationXML<String>("EventSourceName");
        }
        return _eventSourceName;
      }
		}
		
		public EventLogEntryType EventLogMessageLevel
    {
			get
      {
        if (_eventLogMessageLevel == null)
        {
          if (ChannelConfigurationAsXml != null)
          {
            _eventLogMessageLevel = retrieveSettingFromChannelConfigurationXML<EventLogEntryType>("EventLogMessageLevel");
          }
          // A missing attribute yields 0, which is not an EventLogEntryType member, so both cases
          // fall back to Information.
          if (_eventLogMessageLevel == null || _eventLogMessageLevel.Value == 0)
          {
            _eventLogMessageLevel = EventLogEntryType.Information;
          }
        }
        return (EventLogEntryType)_eventLogMessageLevel;
      }
		}
		
		public string EventLogMessageTemplate
    {
			get
      {
        if (String.IsNullOrEmpty(_eventLogMessageTemplate) && ChannelConfigurationAsXml != null)
        {
          XmlNode xmlCDataNode = ChannelConfigurationAsXml.SelectSingleNode("text()");
          if (xmlCDataNode != null)
          {
            if (xmlCDataNode is XmlCDataSection)
            {
              _eventLogMessageTemplate = ((XmlCDataSection)xmlCDataNode).Value;
            }
          }
        }
        return _eventLogMessageTemplate;
      }
		}
		
		public int EventLogEventID	
    { 
			get
      {
        if (_eventLogEventID == -1 && ChannelConfigurationAsXml != null)
        {
          _eventLogEventID = retrieveSettingFromChannelConfigurationXML<int>("EventLogEventID");
        }
        return _eventLogEventID;
      }
    }
		
		public override void SendAlert(IKPIResultant KPIResult)
    {
      //Write an entry to the Windows Event Log
      if ((EventLog.SourceExists(EventSourceName)) == false)
      {
        //Just keep going.
        return;
      }

      string alertBody = prepareAlertBody(KPIResult, EventLogMessageTemplate);
      EventLog.WriteEntry(
					      EventSourceName ,
					      alertBody ,
					      EventLogMessageLevel,
					      EventLogEventID
				        );
         
    }
  
  }
}
