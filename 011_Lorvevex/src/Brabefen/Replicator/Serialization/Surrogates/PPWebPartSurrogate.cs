/*
 * Writes a WebPartEntity to the stream under the type name ppWebPart in the assembly
 * "Lorvevex.Replicator", and builds a new WebPartEntity when reading. Both methods share the key
 * constants, and SetObjectData ignores the object it is handed. On read, ZoneIndex, BaseViewId,
 * ViewText and Flags are allowed to fail and then keep their defaults.
 */
#region

using System;
using System.Collections;
using System.Runtime.Serialization;

using Brabefen.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;

#endregion

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class PPWebPartSurrogate : ISerializationSurrogate
    {
        /// <summary>
        /// These constants are the SerializationInfo keys. Changing one alters the stream format
        /// for both the writer and the reader.
        /// </summary>
        private const string REQUIRES_HTTP_CONTEXT = "_requiresHTTPContext";
        private const string WEB_RELATIVE_URL = "_WebRelativeUrl";
        private const string ID = "_WebPartId";
        private const string LIST_NAME = "_ListName";
        private const string LIST_ID_PROPERTY_NAME = "_ListIdPropertyName";
        private const string LIST_ID_PROPERTY_IS_GUID = "_ListIdPropertyNameIsGuid";
        private const string WEB_PART_PROPERTY_BAG = "_WebPartPropertyBag";
        private const string CUSTOM_WEB_PART_PROPERTY_BAG = "_CustomWebPartPropertyBag";
        private const string WEB_PART_TYPE_STRING = "_WebPartTypeString";
        private const string TITLE = "_Title";
        private const string ZONE_ID = "_ZoneID";
        private const string ZONE_INDEX = "_ZoneIndex";
        private const string BASE_VIEW_ID = "_BaseViewID";
        private const string VIEW_TEXT = "_ViewText";
        private const string FLAGS = "_Flags";
        private const string IS_CLOSED = "_IsClosed";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // Setting FullTypeName and AssemblyName makes the formatter record that type name
            // instead of WebPartEntity. Whatever reads the stream has to map the name back to a
            // type.
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ppWebPart";
            info.AssemblyName = "Lorvevex.Replicator";

            WebPartEntity wp = (WebPartEntity)obj;
            info.AddValue(REQUIRES_HTTP_CONTEXT, wp.RequiresHTTPContext);
            info.AddValue(WEB_RELATIVE_URL, wp.WebRelativeUrl);
            info.AddValue(ID, wp.Id);
            info.AddValue(LIST_NAME, wp.ListName);
            info.AddValue(LIST_ID_PROPERTY_NAME, wp.ListIdPropertyName);
            info.AddValue(LIST_ID_PROPERTY_IS_GUID, wp.ListIdPropertyIsGuid);
            info.AddValue(WEB_PART_PROPERTY_BAG, wp.WebPartPropertyBag);
            info.AddValue(CUSTOM_WEB_PART_PROPERTY_BAG, wp.CustomWebPartPropertyBag);
            info.AddValue(WEB_PART_TYPE_STRING, wp.WebPartTypeString);
            // EntityName is stored under the "_Title" key.
            info.AddValue(TITLE, wp.EntityName);
            info.AddValue(ZONE_ID, wp.ZoneId);
            info.AddValue(ZONE_INDEX, wp.ZoneIndex);
            info.AddValue(BASE_VIEW_ID, wp.BaseViewId);
            info.AddValue(VIEW_TEXT,  wp.ViewText);
            info.AddValue(FLAGS, wp.Flags);
            info.AddValue(IS_CLOSED, wp.IsClosed);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // A fresh entity is returned in place of obj, and the formatter uses the returned
            // value.
            WebPartEntity wp = new WebPartEntity();
            wp.RequiresHTTPContext = info.GetBoolean(REQUIRES_HTTP_CONTEXT);
            wp.WebRelativeUrl = info.GetString(WEB_RELATIVE_URL);
            wp.Id = (Guid)info.GetValue(ID, typeof(Guid));
            wp.ListName = info.GetString(LIST_NAME);
            wp.ListIdPropertyName = info.GetString(LIST_ID_PROPERTY_NAME);
            wp.ListIdPropertyIsGuid = info.GetBoolean(LIST_ID_PROPERTY_IS_GUID);
            wp.WebPartPropertyBag = (Hashtable)info.GetValue(WEB_PART_PROPERTY_BAG, typeof(Hashtable));
            wp.CustomWebPartPropertyBag = (Hashtable)info.GetValue(CUSTOM_WEB_PART_PROPERTY_BAG, typeof(Hashtable));
            wp.WebPartTypeString = info.GetString(WEB_PART_TYPE_STRING);
            wp.EntityName = info.GetString(TITLE);
            wp.ZoneId = info.GetString(ZONE_ID);
            // Only OverflowException is caught here. A missing ZoneIndex entry raises a different
            // exception, which escapes the method.
            try
            {
                wp.ZoneIndex = info.GetInt32(ZONE_INDEX);
            }
            catch(OverflowException)
            {

            }
            // BaseViewId, ViewText and Flags catch every exception, so streams that lack these
            // entries still load, with the fields left at their defaults.
            try
            {
                wp.BaseViewId = info.GetInt32(BASE_VIEW_ID);
            }
            catch
            {
            }
            try
            {
                wp.ViewText = info.GetString(VIEW_TEXT);
            }
            catch
            {
            }
            try
            {
                wp.Flags = info.GetInt32(FLAGS);
            }
            catch
            {
            }
            // IsClosed is required; if the entry is absent, GetBoolean throws.
            wp.IsClosed = info.GetBoolean(IS_CLOSED);
            return wp;
        }
    }
}
