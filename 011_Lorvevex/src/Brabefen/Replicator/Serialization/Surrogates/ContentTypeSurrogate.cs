/*
 * Converts a content type entity to and from the member layout of a legacy content type class, so
 * the stream records the legacy type and assembly names while reading back yields a
 * ReplicatorContentTypeEntity. Both methods share the key constants, and every key written in
 * GetObjectData is read once in SetObjectData. Adding a field therefore needs a constant plus a
 * matching AddValue and Get call. Field links, the InfoPath template and default documents are
 * converted between entity types and legacy wrapper types in each direction; the other values are
 * copied as they are.
 */
using System;
using System.Runtime.Serialization;
using System.Linq;
using System.Collections.Generic;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.Entities.SOM;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class ContentTypeSurrogate : ISerializationSurrogate
	{
		#region Properties

		/// <summary>
		/// These strings are the member names in the stream. Writer and reader must use the same
		/// name for each value, and renaming one makes streams written before the change unreadable
		/// for that value.
		/// </summary>
		const string NAME = "_name";
		const string PARENT_NAME = "_parentName";
		const string FEATURE_ID = "_featureId";
		const string READ_ONLY = "_readOnly";
		const string GROUP = "_group";
		const string DESCRIPTION = "_description";
		const string FIELD_LINKS = "_fieldLinks";
		const string REQUIRE_CLIENT_RENDERING_ON_NEW = "_requireClientRenderingOnNew";
		const string NEW_DOCUMENT_CONTROL = "_newDocumentControl";
		const string NEW_DOCUMENT_CONTROL_SET = "_newDocumentControlSet";
		const string HIDDEN = "_hidden";
		const string DOCUMENT_TEMPLATE = "_documentTemplate";
		const string DOCUMENT_TEMPLATE_NAME = "_documentTemplateName";
		const string DOCUMENT_TEMPLATE_URL = "_documentTemplateUrl";
		const string INFO_PATH_TEMPLATE = "_infoPathTemplate";
		const string CONTENT_TYPE_ID = "_contentTypeId";
		const string SHARED_COLUMNS = "_sharedColumns";
		const string SHARED_WELCOME_COLUMNS = "_sharedWelcomeColumns";
		const string DEFAULT_DOCUMENTS = "_defaultDocuments";

		#endregion //Properties

		#region Methods

		#region ISerializationSurrogate members

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			// Setting FullTypeName and AssemblyName makes the formatter record this legacy type
			// instead of the entity's own type, so the stream is later read as that type.
			info.FullTypeName = "Lorvevex.Replicator.Utilities.ContentType";
			info.AssemblyName = "Lorvevex.Replicator";

			IContentTypeEntity contentType = (IContentTypeEntity)obj;

			info.AddValue(NAME, contentType.EntityName);
			info.AddValue(PARENT_NAME, contentType.ParentName);
			info.AddValue(FEATURE_ID, contentType.FeatureId);
			info.AddValue(READ_ONLY, contentType.ReadOnly);
			info.AddValue(GROUP, contentType.Group);
			info.AddValue(DESCRIPTION, contentType.Description);
			// The FieldLinks() result is cast through Array to an entity FieldLink array, a
			// runtime check that throws InvalidCastException if the array's actual element type is
			// not compatible. Each element is then wrapped one to one in a legacy FieldLink, so
			// the written array keeps the same length and order.
			Entities.FieldLink[] mLinks = (Entities.FieldLink[])(Array)contentType.FieldLinks();
			Lorvevex.Replicator.Utilities.FieldLink[] links = new Lorvevex.Replicator.Utilities.FieldLink[mLinks.Length];
			for (int i = 0; i < mLinks.Length; i++)
			{
				links[i] = new Lorvevex.Replicator.Utilities.FieldLink(mLinks[i]);
			}
			info.AddValue(FIELD_LINKS, links);
			info.AddValue(REQUIRE_CLIENT_RENDERING_ON_NEW, contentType.RequireClientRenderingOnNew);
			info.AddValue(NEW_DOCUMENT_CONTROL, contentType.NewDocumentControl);
			info.AddValue(NEW_DOCUMENT_CONTROL_SET, contentType.NewDocumentControlSet);
			info.AddValue(HIDDEN, contentType.Hidden);
			info.AddValue(DOCUMENT_TEMPLATE, contentType.DocumentTemplate);
			info.AddValue(DOCUMENT_TEMPLATE_NAME, contentType.DocumentTemplateName);
			info.AddValue(DOCUMENT_TEMPLATE_URL, contentType.DocumentTemplateUrl);
			// A missing InfoPath template is written as null rather than omitted, so the key is
			// present for the reader in both cases.
			Brabefen.Replicator.Utilities.InfoPath.InfoPathTemplate infoPathTemplate = null;
			if (contentType.InfoPathTemplate != null)
			{
				infoPathTemplate = new Brabefen.Replicator.Utilities.InfoPath.InfoPathTemplate((Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate)contentType.InfoPathTemplate);
			}
			info.AddValue(INFO_PATH_TEMPLATE, infoPathTemplate);
			// The CONTENT_TYPE_ID key carries the document set content type ids, not an id of this
			// content type itself.
			info.AddValue(CONTENT_TYPE_ID, contentType.DocSetContentTypeIds);
			info.AddValue(SHARED_COLUMNS, contentType.SharedColumns);
			info.AddValue(SHARED_WELCOME_COLUMNS, contentType.SharedWelcomeColumns);
			// Null default documents are written as null, while an empty collection becomes an
			// empty array, so the reader can tell the two apart.
			Lorvevex.Replicator.Utilities.DefaultDocumentItem[] defaultDocuments = null;
			if (contentType.DefaultDocuments != null)
			{
				List<Lorvevex.Replicator.Utilities.DefaultDocumentItem> docs = new List<Lorvevex.Replicator.Utilities.DefaultDocumentItem>();
				foreach (DefaultDocumentEntity def in contentType.DefaultDocuments)
				{
					docs.Add(new Lorvevex.Replicator.Utilities.DefaultDocumentItem(def.Name, def.ContentTypeId));
				}
				defaultDocuments = docs.ToArray();
			}
			info.AddValue(DEFAULT_DOCUMENTS, defaultDocuments);
		}
		/// <summary>
		/// Ignores obj and builds a new ReplicatorContentTypeEntity; the formatter takes the
		/// returned object as the result.
		/// </summary>
		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			IContentTypeEntity contentType = new Entities.ReplicatorContentTypeEntity();

			contentType.EntityName = info.GetString(NAME);
			contentType.ParentName = info.GetString(PARENT_NAME);
			contentType.FeatureId = (Guid)info.GetValue(FEATURE_ID, typeof(Guid));
			contentType.ReadOnly = info.GetBoolean(READ_ONLY);
			contentType.Group = info.GetString(GROUP);
			contentType.Description = info.GetString(DESCRIPTION);
			// Links written from FieldLinks() are restored into MetadataLinks, each copied field
			// by field into a new MetadataLinkEntity. Null entries are dropped, so an array of
			// three links with one null yields two metadata links.
			Lorvevex.Replicator.Utilities.FieldLink[] links = (Lorvevex.Replicator.Utilities.FieldLink[])info.GetValue(FIELD_LINKS, typeof(Lorvevex.Replicator.Utilities.FieldLink[]));
			List<IMetadataLinkEntity> mLinks = new List<IMetadataLinkEntity>();
			foreach (Lorvevex.Replicator.Utilities.FieldLink link in links)
			{
				if (link != null)
				{
					IMetadataLinkEntity mLink = new Entities.MetadataLinkEntity();
					mLink.EntityName = link.Name;
					mLink.Title = link.Title;
					mLink.DisplayName = link.DisplayName;
					mLink.Required = link.Required;
					mLink.Hidden = link.Hidden;
					mLink.Customization = link.Customization;
					mLink.ReadOnly = link.ReadOnly;
					mLink.Xml = link.Xml;
					mLink.FieldInternalName = link.FieldInternalName;
					mLink.FieldTitle = link.FieldTitle;
					mLinks.Add(mLink);
				}
			}
			contentType.MetadataLinks = mLinks.ToArray();
			contentType.RequireClientRenderingOnNew = info.GetBoolean(REQUIRE_CLIENT_RENDERING_ON_NEW);
			contentType.NewDocumentControl = info.GetString(NEW_DOCUMENT_CONTROL);
			contentType.NewDocumentControlSet = info.GetBoolean(NEW_DOCUMENT_CONTROL_SET);
			contentType.Hidden = info.GetBoolean(HIDDEN);
			contentType.DocumentTemplate = (byte[])info.GetValue(DOCUMENT_TEMPLATE, typeof(byte[]));
			contentType.DocumentTemplateName = info.GetString(DOCUMENT_TEMPLATE_NAME);
			// After the template URL, the InfoPath template is restored into
			// LegacyInfoPathTemplate through a cast to ReplicatorContentTypeEntity. The cast holds
			// because the object was created as that type at the start of this method.
			contentType.DocumentTemplateUrl = info.GetString(DOCUMENT_TEMPLATE_URL);
			((ReplicatorContentTypeEntity)contentType).LegacyInfoPathTemplate = (Brabefen.Replicator.Utilities.InfoPath.InfoPathTemplate)info.GetValue(INFO_PATH_TEMPLATE, typeof(Brabefen.Replicator.Utilities.InfoPath.InfoPathTemplate));
			contentType.DocSetContentTypeIds = (string[])info.GetValue(CONTENT_TYPE_ID, typeof(string[]));
			contentType.SharedColumns = (string[])info.GetValue(SHARED_COLUMNS, typeof(string[]));
			contentType.SharedWelcomeColumns = (string[])info.GetValue(SHARED_WELCOME_COLUMNS, typeof(string[]));

			Lorvevex.Replicator.Utilities.DefaultDocumentItem[] defaultDocuments = (Lorvevex.Replicator.Utilities.DefaultDocumentItem[])info.GetValue(DEFAULT_DOCUMENTS, typeof(Lorvevex.Replicator.Utilities.DefaultDocumentItem[]));
			// DefaultDocuments is only assigned when the stream holds an array, so a stored null
			// leaves the property as the new entity starts it.
			if (defaultDocuments != null)
			{
				List<IDefaultDocumentEntity> defs = new List<IDefaultDocumentEntity>();
				foreach (Lorvevex.Replicator.Utilities.DefaultDocumentItem item in defaultDocuments)
				{
					IDefaultDocumentEntity def = new DefaultDocumentEntity();
					def.ContentTypeId = item.ContentTypeId;
					def.Name = item.Name;
					defs.Add(def);
				}
				contentType.DefaultDocuments = defs.ToArray();
			}
			return contentType;
		}

		#endregion //ISerializationSurrogate members

		#endregion //Methods
	}
}
