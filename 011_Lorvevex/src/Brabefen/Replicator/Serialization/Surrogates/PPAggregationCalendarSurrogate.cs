/*
 * Converts an aggregation calendar entity to and from the legacy calendar type name, storing nine
 * named values. Six are strings and one is a boolean, all read back with typed getters. The URL
 * and the nested settings are stored as objects, so the formatter serializes them by their own
 * types. SetObjectData builds a new entity from the stored values and ignores obj.
 */
using System;
using System.Text;

using System.Runtime.Serialization;

using Lorvevex.PresentationPublisher;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class PPAggregationCalendarSurrogate : ISerializationSurrogate
    {
        #region Private Constants

        private const string ID = "_Id";
        private const string IS_SHAREPOINT = "_isSharePoint";
        private const string TYPE = "_Type";
        private const string NAME = "_Name";
        private const string DESCRIPTION = "_Description";
        private const string COLOR = "_Color";
        private const string ALWAYS_SHOW = "_AlwaysShow";
        private const string PP_URL_CALENDAR_URL = "_ppUrlCalendarUrl";
        private const string AGGREGATION_CALENDAR_SETTINGS = "_AggregationCalendarSettings";

        #endregion Private Constants

        #region Public Methods

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendar";
            info.AssemblyName = "Lorvevex.Replicator";

            Entities.LookAndFeel.AggregationCalendarEntity calendar = (Entities.LookAndFeel.AggregationCalendarEntity)obj;

            info.AddValue(ID, calendar.Id);
            info.AddValue(IS_SHAREPOINT, calendar.IsSharePoint);
            info.AddValue(TYPE, calendar.Type);
            // The entity's EntityName is stored under the "_Name" key and restored from it.
            info.AddValue(NAME, calendar.EntityName);
            info.AddValue(DESCRIPTION, calendar.Description);
            info.AddValue(COLOR, calendar.Color);
            info.AddValue(ALWAYS_SHOW, calendar.AlwaysShow);
            info.AddValue(PP_URL_CALENDAR_URL, calendar.Url);
            info.AddValue(AGGREGATION_CALENDAR_SETTINGS, calendar.Settings);

        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            Entities.LookAndFeel.AggregationCalendarEntity calendar = new Entities.LookAndFeel.AggregationCalendarEntity();

            // Every key is read without a guard, so a stream lacking any of the nine fails with
            // SerializationException.
            calendar.Id = info.GetString(ID);
            calendar.IsSharePoint = info.GetBoolean(IS_SHAREPOINT);
            calendar.Type = info.GetString(TYPE);
            calendar.EntityName = info.GetString(NAME);
            calendar.Description = info.GetString(DESCRIPTION);
            calendar.Color = info.GetString(COLOR);
            // AlwaysShow is read as a string, so the value written from calendar.AlwaysShow must
            // be a string or convertible to one.
            calendar.AlwaysShow = info.GetString(ALWAYS_SHOW);
            // Url is cast to SPUrlEntity and Settings to AggregationCalendarSettingsEntity; a
            // stored null passes either cast, leaving the property null.
            calendar.Url = (Entities.SPUrlEntity)info.GetValue(PP_URL_CALENDAR_URL, typeof(Entities.SPUrlEntity));
            calendar.Settings = (Entities.LookAndFeel.AggregationCalendarSettingsEntity)info.GetValue(AGGREGATION_CALENDAR_SETTINGS, typeof(Entities.LookAndFeel.AggregationCalendarSettingsEntity));

            return calendar;
        }

        #endregion Public Methods
    }
}
