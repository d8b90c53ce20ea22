/*
 * Maps a navigation node entity to the legacy NavigationNode type name and back, one named value
 * per property. GetObjectData writes eighteen values, and SetObjectData reads all eighteen into a
 * newly built entity with typed getters. Every key is therefore required: a stream missing any of
 * them makes SerializationInfo throw SerializationException and the read fails. Nested values such
 * as the properties table, the URL field and the child list are stored as objects and serialized
 * by the formatter in their own right.
 */
using System.Collections;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class NavigationNodeSurrogate : ISerializationSurrogate
    {
        #region Private Constants

        private const string ADD_AS_FIRST = "_AddAsFirst";
        private const string IS_PUBLISHING_SITE = "_IsPublishingSite";
        private const string NODE_TYPE = "_NodeType";
        private const string EID = "_Eid";
        private const string IS_EXTERNAL = "_IsExternal";
        private const string IS_AREA = "_IsArea";
        private const string IS_HEADING = "_IsHeading";
        private const string IS_TOP_LEVEL = "_IsTopLevel";
        private const string IS_VISIBLE = "_IsVisible";
        private const string LAST_MODIFIED = "_LastModified";
        private const string PARENT_ID = "_ParentId";
        private const string PROPERTIES = "_Properties";
        private const string AUDIENCE_FIELD = "_AudienceField";
        private const string TITLE = "_Title";
        private const string URL = "_Url";
        private const string PP_URL_FIELD = "_ppUrlField";
        private const string CHILDREN = "_Children";
        private const string VALIDATE_LIST_URLS = "_ValidateListURLs";
        #endregion Private Constants

        #region Public Methods

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.PresentationPublisher.EventHandlers.NavigationNode";
            info.AssemblyName = "Lorvevex.Replicator";

            Entities.LookAndFeel.NavigationNodeEntity navigationNode = (Entities.LookAndFeel.NavigationNodeEntity)obj;

            // Values are keyed by name, so the order of these AddValue calls does not affect
            // reading.
            info.AddValue(ADD_AS_FIRST, navigationNode.AddAsFirst);
            info.AddValue(IS_PUBLISHING_SITE, navigationNode.IsPublishingSite);
            info.AddValue(NODE_TYPE, navigationNode.NodeType);
            info.AddValue(EID, navigationNode.Eid);
            info.AddValue(IS_EXTERNAL, navigationNode.IsExternal);
            info.AddValue(IS_AREA, navigationNode.IsArea);
            info.AddValue(IS_HEADING, navigationNode.IsHeading);
            info.AddValue(IS_TOP_LEVEL, navigationNode.IsTopLevel);
            info.AddValue(IS_VISIBLE, navigationNode.IsVisible);
            info.AddValue(LAST_MODIFIED, navigationNode.LastModified);
            info.AddValue(PARENT_ID, navigationNode.ParentId);
            info.AddValue(PROPERTIES, navigationNode.Properties);
            info.AddValue(AUDIENCE_FIELD, navigationNode.AudienceField);
            // The entity's EntityName travels under the "_Title" key, and SetObjectData restores
            // it from the same key.
            info.AddValue(TITLE, navigationNode.EntityName);
            info.AddValue(URL, navigationNode.Url);
            info.AddValue(PP_URL_FIELD, navigationNode.UrlField);
            info.AddValue(CHILDREN, navigationNode.Children);
            info.AddValue(VALIDATE_LIST_URLS, navigationNode.ValidateListURLs);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // A fresh entity is built and returned in place of obj.
            Entities.LookAndFeel.NavigationNodeEntity navigationNode = new Entities.LookAndFeel.NavigationNodeEntity();
            navigationNode.AddAsFirst = info.GetBoolean(ADD_AS_FIRST);
            navigationNode.IsPublishingSite = info.GetBoolean(IS_PUBLISHING_SITE);
            // NodeType, Eid and ParentId are read with GetInt32, which converts the stored value
            // to an int; a value that cannot be converted throws.
            navigationNode.NodeType = info.GetInt32(NODE_TYPE);
            navigationNode.Eid = info.GetInt32(EID);
            navigationNode.IsExternal = info.GetBoolean(IS_EXTERNAL);
            navigationNode.IsArea = info.GetBoolean(IS_AREA);
            navigationNode.IsHeading = info.GetBoolean(IS_HEADING);
            navigationNode.IsTopLevel = info.GetBoolean(IS_TOP_LEVEL);
            navigationNode.IsVisible = info.GetBoolean(IS_VISIBLE);
            navigationNode.LastModified = info.GetDateTime(LAST_MODIFIED);
            navigationNode.ParentId = info.GetInt32(PARENT_ID);
            // Properties and Children are cast to Hashtable and ArrayList; a stored null passes
            // the cast and leaves the property null.
            navigationNode.Properties = (Hashtable)info.GetValue(PROPERTIES, typeof(Hashtable));
            // AudienceField is read with typeof(object), so whatever type was stored is returned
            // unchanged.
            navigationNode.AudienceField = info.GetValue(AUDIENCE_FIELD, typeof(object));
            navigationNode.EntityName = info.GetString(TITLE);
            navigationNode.Url = info.GetString(URL);
            // UrlField comes back as an SPUrlEntity, so the value written from
            // navigationNode.UrlField must deserialize to that type, or the cast throws
            // InvalidCastException.
            navigationNode.UrlField = (Entities.SPUrlEntity)info.GetValue(PP_URL_FIELD, typeof(Entities.SPUrlEntity));
            navigationNode.Children = (ArrayList)info.GetValue(CHILDREN, typeof(ArrayList));
            navigationNode.ValidateListURLs = info.GetBoolean(VALIDATE_LIST_URLS);

            return navigationNode;
        }

        #endregion Public Methods
    }
}
