using System;

namespace Brabefen.Entities
{
    /// <summary>Holds constants used within the Brabefen.Entities assembly</summary>
    public static class Constants
    {
        /// <summary>Version Number used for serialization of objects</summary>
        public const short XML_MINIMAL_VERSION = 2;

        /// <summary>
        /// Zero; not the same as ContentEntityFillLevel.Full, which is 1.
        /// </summary>
        public const int CUSTOM_ENTITY_FILLLEVEL_FULL = 0;

        /// <summary>The namespace to identify the XML <see cref="IEntity"/> serialization in.</summary>
        public const string BRABEFEN_ENTITIES_NAMESPACE = "urn:Brabefen-Entities/1";
        /// <summary>The namespace to conventionally represent the XML <see cref="IEntity"/> serialization with.</summary>
        public const string BRABEFEN_ENTITIES_NAMESPACE_PREFX = "me";

        /// <summary>
        /// These names match the literals used by EntityBase; change both together or saved XML
        /// will not load.
        /// </summary>
        public const string ENTITY_ID_ATTRIBUTE = "EntityId";
        public const string ENTITY_REPOSITORY_ID_ATTRIBUTE = "RepositoryId";
        public const string ENTITY_NAME_ATTRIBUTE = "EntityName";
        public const string ENTITY_FILL_LEVEL_ATTRIBUTE = "FillLevel";
        public const string ENTITY_CONTENT_FILL_LEVEL_ATTRIBUTE = "ContentFillLevel";
        public const string ENTITY_AUTHOR_ATTRIBUTE = "Author";
        public const string ENTITY_EDITOR_ATTRIBUTE = "Editor";
        public const string ENTITY_CREATED_ATTRIBUTE = "Created";
        public const string ENTITY_MODIFIED_ATTRIBUTE = "Modified";
        public const string ENTITY_URL_ATTRIBUTE = "Url";
        public const string ENTITY_ROOTRELATIVEURL_ATTRIBUTE = "RootRelativeUrl";
        /// <summary>
        /// Used for both writing and reading the locale attribute.
        /// </summary>
        public const string UI_LOCALE = "UILocale";

        /// <summary>
        /// Attribute name to hold the anchor point of  an instance
        /// </summary>
        public const string ENTITY_IS_ANCHOR_POINT_ATTRIBUTE_NAME = "IsAnchorPoint";
    }
}
