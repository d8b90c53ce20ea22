/*
 * Converts page URL fields to and from the legacy ppPageUrlFields type name, storing an HTML
 * string and the page URLs rewrapped as a list of ppUrlField. On read, the URLs are requested as a
 * list of SPUrlEntity.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Runtime.Serialization;

using Lorvevex.PresentationPublisher;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class PPPageUrlFieldsSurrogate : ISerializationSurrogate
    {
        #region Private Constants

        private const string HTML_STRING = "_htmlString";
        private const string PAGE_URLS = "_pageUrls";

        #endregion Private Constants

        #region Public Methods

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.PresentationPublisher.ppPageUrlFields";
            info.AssemblyName = "Lorvevex.Replicator";

            Entities.LookAndFeel.PageUrlFieldsEntity pageUrlFields = (Entities.LookAndFeel.PageUrlFieldsEntity)obj;

            info.AddValue(HTML_STRING, pageUrlFields.HtmlString);

            List<ppUrlField> pageUrls = new List<ppUrlField>();

            // PageUrls is enumerated directly, so it must not be null; each SPUrlEntity becomes
            // one ppUrlField, in the same order.
            foreach (Entities.SPUrlEntity entity in pageUrlFields.PageUrls)
                pageUrls.Add(new ppUrlField(entity));

            info.AddValue(PAGE_URLS, pageUrls);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            Entities.LookAndFeel.PageUrlFieldsEntity pageUrlFields = new Entities.LookAndFeel.PageUrlFieldsEntity();

            pageUrlFields.HtmlString = info.GetString(HTML_STRING);
            try
            {
                // InvalidCastException is caught and ignored, so an incompatible stored list
                // leaves PageUrls as the new entity built it; a missing key is not caught and
                // fails the read.
                pageUrlFields.PageUrls = (List<Entities.SPUrlEntity>)info.GetValue(PAGE_URLS, typeof(List<Entities.SPUrlEntity>));
            }
            catch (InvalidCastException)
            { }            

            return pageUrlFields;
        }

        #endregion Public Methods
    }
}
