/*
 * Serializes an attachment entity to XML attributes and back, on top of the base entity's
 * serialization. SaveToXML first refreshes the Author and Editor strings from the linked user
 * entities, lets the base write its element, then adds Ordinal, FileSize and, for newer schemas,
 * Key. LoadXML runs the same steps in reverse and rebuilds the user entities through the supplied
 * factory.
 */
using System;
using System.Xml;
using Brabefen.Entities;
namespace Brabefen.Replicator.Entities
{		
	[Serializable]
	public class AttachmentEntity : EntityBase, IAttachmentEntity
    {
        #region Properties

        public int Ordinal { get; set; }

        public IUserEntity AuthorEntity { get; set; }

        public IUserEntity EditorEntity { get; set; }

        public long FileSize { get; set; }

        public string Key { get; set; }
        #endregion

        #region Serialization 

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
            if (!string.IsNullOrEmpty(Author))
            {
                Author = AuthorEntity.EntityName;
            }

            if(!string.IsNullOrEmpty(Editor))
            {
                Editor = EditorEntity.EntityName;
            }
			// The caller's namespace and element name are not passed on here: the base always
			// receives a fixed namespace and the element name File.
			XmlElement ret = base.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "File" , SchemaVersion, SaveContents);

			XMLHelpers.SetAttribute<int>(XmlDoc, ret, "Ordinal", this.Ordinal, true);	
	        XMLHelpers.SetAttribute<long>(XmlDoc, ret, "FileSize", this.FileSize, true);

            // Key is written only for schema versions above 2: version 2 gives no Key attribute,
            // while version 3 does.
            if (SchemaVersion > 2)
            {
                XMLHelpers.SetAttribute<string>(XmlDoc, ret, "Key", this.Key, true);
            }
            return ret;
        }

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML (Element, LoadContents, EntityFactory);

            this.Ordinal = XMLHelpers.GetAttributeValue<int>(Element, "Ordinal", true);
            this.FileSize = XMLHelpers.GetAttributeValue<long>(Element, "FileSize", true);

            // Key is read on every load, whatever schema version wrote the element.
            this.Key = XMLHelpers.GetAttributeValue<string>(Element, "Key", true);

            if (!string.IsNullOrEmpty(Author))
            {
                // A user entity is built only when the Author value left by the base load is
                // non-empty. The factory supplies the concrete type, and only its EntityName is
                // filled in.
                AuthorEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
                AuthorEntity.EntityName = Author;
            }

            if (!string.IsNullOrEmpty(Editor))
            {
                EditorEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
                EditorEntity.EntityName = Editor;
            }
		}
        #endregion
    }
}
