/*
 * Converts calendar aggregation settings to and from the legacy settings type name, storing four
 * string values and an optional web URL. The web URL is written only when it is set, wrapped in a
 * ppUrlField, and on read it is requested as an SPUrlEntity; a missing key leaves WebUrl unset.
 */
using System.Text;

using System.Runtime.Serialization;

using Lorvevex.PresentationPublisher;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class PPAggregationCalendarSettingsSurrogate : ISerializationSurrogate
    {
        #region Private Constants

        private const string WEB_URL = "_WebUrl";
        private const string WEB_URL_SPURLEntity = "_ppUrlWebUrl";
        private const string LIST_TITLE = "_ListTitle";
        private const string LIST_FORM_URL = "_ListFormUrl";
        private const string VIEW_TITLE = "_ViewTitle";
        private const string VIEW_URL = "_ViewUrl";

        #endregion Private Constants

        #region Public Methods

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendarSettings";
            info.AssemblyName = "Lorvevex.Replicator";

            Entities.LookAndFeel.AggregationCalendarSettingsEntity settings = (Entities.LookAndFeel.AggregationCalendarSettingsEntity)obj;

            // A null WebUrl writes no key at all rather than a null value, which is why
            // SetObjectData guards the read.
            if (settings.WebUrl != null)
            {
                Lorvevex.PresentationPublisher.ppUrlField urlField = new ppUrlField(settings.WebUrl);
                info.AddValue(WEB_URL_SPURLEntity, urlField);
            }

            info.AddValue(LIST_TITLE, settings.ListTitle);
            info.AddValue(LIST_FORM_URL, settings.ListFormUrl);
            info.AddValue(VIEW_TITLE, settings.ViewTitle);
            info.AddValue(VIEW_URL, settings.ViewUrl);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            Entities.LookAndFeel.AggregationCalendarSettingsEntity settings = new Entities.LookAndFeel.AggregationCalendarSettingsEntity();

            try
            {
                // When the key was never written, GetValue throws SerializationException, which is
                // caught so WebUrl keeps the new entity's default.
                settings.WebUrl = (Entities.SPUrlEntity)info.GetValue(WEB_URL_SPURLEntity, typeof(Entities.SPUrlEntity));
            }
            catch (SerializationException)
            { }
            // These four keys are always written and are read without a guard; if one is missing,
            // the read fails.
            settings.ListTitle = info.GetString(LIST_TITLE);
            settings.ListFormUrl = info.GetString(LIST_FORM_URL);
            settings.ViewTitle = info.GetString(VIEW_TITLE);
            settings.ViewUrl = info.GetString(VIEW_URL);

            return settings;
        }

        #endregion Public Methods
    }
}
