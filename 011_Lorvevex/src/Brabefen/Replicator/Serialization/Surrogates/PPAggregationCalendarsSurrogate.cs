/*
 * Converts the aggregation calendars entity to and from the legacy type name as two values: a
 * settings string and an ArrayList of calendars, whose elements the formatter serializes in their
 * own right.
 */
using System.Text;

using System.Runtime.Serialization;
using System.Collections;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class PPAggregationCalendarsSurrogate : ISerializationSurrogate
    {
        #region Private Constants

        private const string CALENDAR_SETTINGS = "_CalendarSettings";
        private const string AGGREGATION_CALENDARS = "_AggregationCalendars";

        #endregion Private Constants

        #region Public Methods

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendars";
            info.AssemblyName = "Lorvevex.Replicator";

            Entities.LookAndFeel.AggregationCalendarsEntity calendars = (Entities.LookAndFeel.AggregationCalendarsEntity)obj;

            info.AddValue(CALENDAR_SETTINGS, calendars.CalendarSettings);
            // The calendar list is stored as one object; on read it must come back as an
            // ArrayList, and a null list stays null.
            info.AddValue(AGGREGATION_CALENDARS, calendars.Calendars);

        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            Entities.LookAndFeel.AggregationCalendarsEntity calendars = new Entities.LookAndFeel.AggregationCalendarsEntity();

            // Both keys are required; if either is missing, the read throws
            // SerializationException.
            calendars.CalendarSettings = info.GetString(CALENDAR_SETTINGS);
            calendars.Calendars = (ArrayList)info.GetValue(AGGREGATION_CALENDARS, typeof(ArrayList));

            return calendars;
        }

        #endregion Public Methods
    }
}
