/*
 * Filters an event log entry collection down to entries whose Source contains "Replicator" and
 * stores them as a DataTable of DateTime, Source, User, Type and Description strings, sorted by
 * the DateTime text. The constructor stores the collection and builds the table immediately, and
 * ReturnEvents returns that finished table. Times are converted to UTC before being formatted by
 * DateTimeConversion, and each field is read separately so a single failing property leaves just
 * that column empty.
 */
using System;
using System.Diagnostics;
using System.Data;

namespace Lorvevex.SynfoStats
{
    class EventLogs
    {
        #region local variables

        /// <summary>
        /// Read once in the constructor; the table is not rebuilt afterwards.
        /// </summary>
        private EventLogEntryCollection _eventCollection;
        private DataTable _events;

        #endregion

        #region constructor

        /// <summary>
        /// Load all Replicator entries of the given event log collection.
        /// </summary>
        public EventLogs(EventLogEntryCollection x)
        {
            _eventCollection = x;
            loadEvents();
        }

        #endregion

        #region properties

        /// <summary>
        /// Returns a Data Table that represents each event's details
        /// </summary>
        public DataTable ReturnEvents
        {
            get { return _events; }
        }

        #endregion

        #region Processing Functions

        /// <summary>
        /// Load all settings into the local events collection. 
        /// </summary>
        private void loadEvents()
        {
            _events = new DataTable("Events");
            // Table schema for EventLog details
            DataColumn dc = new DataColumn("DateTime", System.Type.GetType("System.String"));
            _events.Columns.Add(dc);
            dc = new DataColumn("Source", System.Type.GetType("System.String"));
            _events.Columns.Add(dc);
            dc = new DataColumn("User", System.Type.GetType("System.String"));
            _events.Columns.Add(dc);
            dc = new DataColumn("Type", System.Type.GetType("System.String"));
            _events.Columns.Add(dc);
            dc = new DataColumn("Description", System.Type.GetType("System.String"));
            _events.Columns.Add(dc);

            string event_DateTime;
            string event_Source;
            string event_User;
            string event_Type;
            string event_Description;

            foreach (EventLogEntry eventObj in _eventCollection)
            {
                event_DateTime = "";
                event_Source = "";
                event_User = "";
                event_Type = "";
                event_Description = "";
                EventLogEntry eventLogObj = null;
                try
                {
                    eventLogObj = eventObj;
                }
                catch (Exception ex)
                {
                    // Unlike the other loaders, the error text is not put into a row here, so an
                    // entry that cannot be read is skipped entirely.
                    string rtCode = "Unable to access EventLogEntry object. ERROR:" + ex.ToString() + ".";

                    //no point logging errors if you cannot access the item causing the error
                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                if (eventLogObj != null)
                {
                    // String.Contains is case-sensitive, so a source named "replicator" in lower
                    // case would not match and its entries are left out.
                    if (eventLogObj.Source.Contains("Replicator")) //grab only Replicator Events
                    {
                        DateTimeConversion dtc = new DateTimeConversion();
                        try
                        {
                            // TimeGenerated is converted to UTC before formatting, so the stored
                            // text is in UTC whatever the local time zone.
                            event_DateTime = dtc.Conversion(eventLogObj.TimeGenerated.ToUniversalTime());
                        }
                        catch
                        {
                        }
                        try
                        {
                            event_Source = eventLogObj.Source.ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            // A null UserName makes ToString throw, which the catch absorbs,
                            // leaving User empty.
                            event_User = eventLogObj.UserName.ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            event_Type = eventLogObj.EntryType.ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            event_Description = eventLogObj.Message;
                        }
                        catch
                        {
                        }

                        // Rows are built only inside the Replicator check, so non-matching entries
                        // never reach the table.
                        DataRow dr = _events.NewRow();
                        dr["DateTime"] = event_DateTime;
                        dr["Source"] = event_Source;
                        dr["User"] = event_User;
                        dr["Type"] = event_Type;
                        dr["Description"] = event_Description;
                        _events.Rows.Add(dr);
                    }
                }
            }

            //Sorting
            DataView dvEvents;
            DataTable tblEvents = _events.Clone();
            tblEvents.Rows.Clear();
            dvEvents = new DataView(_events);
            // The column is a string, so the order follows the converted text rather than the time
            // value; it is chronological only when that text format sorts that way.
            dvEvents.Sort = "DateTime"; //sort all Replicator event entries by DateTime

            foreach (DataRowView drv in dvEvents)
            {
                tblEvents.ImportRow(drv.Row);
            }

            // ReturnEvents now yields the sorted copy instead of the insertion-order table.
            _events = tblEvents;
        }

        #endregion
    }
}
