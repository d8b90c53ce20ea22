// Stands in for Microsoft.SharePoint.SPContentType, SPContentTypeId, SPFieldLink and their collections: content types of the in-memory webs and lists.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>A content type id: a hex string that extends its parent's.</summary>
    [Serializable]
    public struct SPContentTypeId : IComparable<SPContentTypeId>
    {
        private readonly string _id;

        public SPContentTypeId(string id)
        {
            if (string.IsNullOrEmpty(id) || !id.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid content type id " + id);
            _id = "0x" + id.Substring(2).ToUpperInvariant();
        }

        public static readonly SPContentTypeId Empty = new SPContentTypeId("0x");

        public SPContentTypeId Parent
        {
            get
            {
                string s = ToString();
                if (s.Length <= 4) return new SPContentTypeId("0x");
                if (s.Length >= 36 && s.Substring(s.Length - 34, 2) == "00") return new SPContentTypeId(s.Substring(0, s.Length - 34));
                return new SPContentTypeId(s.Substring(0, s.Length - 2));
            }
        }

        public bool IsChildOf(SPContentTypeId id) { return ToString().StartsWith(id.ToString(), StringComparison.OrdinalIgnoreCase); }

        internal SPContentTypeId NewChild() { return new SPContentTypeId(ToString() + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant()); }

        public int CompareTo(SPContentTypeId other) { return string.Compare(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase); }
        public override string ToString() { return _id ?? "0x"; }
        public override bool Equals(object obj) { return obj is SPContentTypeId && string.Equals(ToString(), obj.ToString(), StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return ToString().ToUpperInvariant().GetHashCode(); }
        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.Equals(b); }
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return !a.Equals(b); }
    }

    /// <summary>Ids of the built-in content types.</summary>
    public static class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId System = new SPContentTypeId("0x");
        public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
        public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
        public static readonly SPContentTypeId Event = new SPContentTypeId("0x0102");
        public static readonly SPContentTypeId Issue = new SPContentTypeId("0x0103");
        public static readonly SPContentTypeId Announcement = new SPContentTypeId("0x0104");
        public static readonly SPContentTypeId Link = new SPContentTypeId("0x0105");
        public static readonly SPContentTypeId Contact = new SPContentTypeId("0x0106");
        public static readonly SPContentTypeId Message = new SPContentTypeId("0x0107");
        public static readonly SPContentTypeId Task = new SPContentTypeId("0x0108");
        public static readonly SPContentTypeId WorkflowHistory = new SPContentTypeId("0x0109");
        public static readonly SPContentTypeId BlogPost = new SPContentTypeId("0x0110");
        public static readonly SPContentTypeId WorkflowTask = new SPContentTypeId("0x010801");
        public static readonly SPContentTypeId WikiDocument = new SPContentTypeId("0x010108");
        public static readonly SPContentTypeId BasicPage = new SPContentTypeId("0x010109");
        public static readonly SPContentTypeId WebPartPage = new SPContentTypeId("0x01010901");
        public static readonly SPContentTypeId Discussion = new SPContentTypeId("0x012002");
        public static readonly SPContentTypeId DocumentSet = new SPContentTypeId("0x0120D520");
    }

    /// <summary>A content type of a web or list.</summary>
    public class SPContentType
    {
        internal SPContentTypeCollection Owner;

        public SPContentType(SPContentType parentContentType, SPContentTypeCollection parentCollection, string name)
        {
            Parent = parentContentType;
            Owner = parentCollection;
            Name = name;
            Id = parentContentType == null ? SPBuiltInContentTypeId.Item.NewChild() : parentContentType.Id.NewChild();
            Group = "Custom Content Types";
            FieldLinks = new SPFieldLinkCollection(this);
            WorkflowAssociations = new SPWorkflowAssociationCollection(null, this);
            EventReceivers = new SPEventReceiverDefinitionCollection();
            if (parentContentType != null)
            {
                foreach (SPFieldLink l in parentContentType.FieldLinks.Items) FieldLinks.Items.Add(l.Copy());
                DocumentTemplate = parentContentType.DocumentTemplate;
            }
        }

        public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name)
        {
            Id = contentTypeId; Owner = contentTypes; Name = name; Group = "Custom Content Types";
            FieldLinks = new SPFieldLinkCollection(this);
            WorkflowAssociations = new SPWorkflowAssociationCollection(null, this);
            EventReceivers = new SPEventReceiverDefinitionCollection();
            if (contentTypes != null)
            {
                SPContentType p = contentTypes.Web.AvailableContentTypes.Items.Where(c => contentTypeId.IsChildOf(c.Id) && c.Id != contentTypeId).OrderByDescending(c => c.Id.ToString().Length).FirstOrDefault();
                Parent = p;
                if (p != null) foreach (SPFieldLink l in p.FieldLinks.Items) FieldLinks.Items.Add(l.Copy());
            }
        }

        public SPContentTypeId Id { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public bool Sealed { get; set; }
        public string DocumentTemplate { get; set; }
        public string DocumentTemplateUrl { get { return string.IsNullOrEmpty(DocumentTemplate) ? "" : SPUrl.Combine(ResourceFolder.ServerRelativeUrl, DocumentTemplate); } }
        public string NewDocumentControl { get; set; }
        public bool RequireClientRenderingOnNew { get; set; } = true;
        public string JSLink { get; set; }
        public int Version { get; private set; } = 1;
        /// <summary>
        /// Only the ID, Name and Group attributes and the field refs are written here, while
        /// SharePoint's schema also carries other attributes and elements such as the description,
        /// version and XML documents.
        /// </summary>
        public string SchemaXml { get { return "<ContentType ID=\"" + Id + "\" Name=\"" + System.Security.SecurityElement.Escape(Name) + "\" Group=\"" + System.Security.SecurityElement.Escape(Group) + "\"><FieldRefs>" + string.Concat(FieldLinks.Items.Select(l => l.SchemaXml)) + "</FieldRefs></ContentType>"; } }
        public SPContentType Parent { get; private set; }
        public SPFieldLinkCollection FieldLinks { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }
        public SPList ParentList { get { return Owner == null ? null : Owner.List; } }
        public SPWeb ParentWeb { get { return Owner == null ? null : Owner.Web; } }

        private SPFolder _resourceFolder;
        /// <summary>The folder that holds the document template.</summary>
        public SPFolder ResourceFolder
        {
            get
            {
                if (_resourceFolder == null)
                {
                    SPFolder root = ParentList != null ? ParentList.RootFolder.SubFolders.Ensure("Forms") : ParentWeb.RootFolder.SubFolders.Ensure("_cts");
                    _resourceFolder = root.SubFolders.Ensure(Name);
                }
                return _resourceFolder;
            }
        }

        /// <summary>The fields of the content type, read from its links in the web's or list's columns.</summary>
        public SPFieldCollection Fields
        {
            get
            {
                SPFieldCollection source = ParentList != null ? ParentList.Fields : ParentWeb.AvailableFields;
                return new SPFieldCollection(ParentWeb, ParentList, FieldLinks.Items.Select(l => source.Items.FirstOrDefault(f => f.Id == l.Id)).Where(f => f != null));
            }
        }

        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation association) { return WorkflowAssociations.Add(association); }
        public void UpdateWorkflowAssociation(SPWorkflowAssociation association) { WorkflowAssociations.Update(association); }
        public void RemoveWorkflowAssociation(SPWorkflowAssociation association) { WorkflowAssociations.Remove(association); }

        public void Update() { Version++; SPFarmStore.Changed(); }
        /// <summary>
        /// The updateChildren argument is ignored in this stub: it only bumps Version, while
        /// SharePoint with true pushes the changes down to the content types that inherit from this
        /// one.
        /// </summary>
        public void Update(bool updateChildren) { Update(); }
        /// <summary>
        /// Neither flag is read here, and no check is made on Sealed or ReadOnly, so this never
        /// throws, whereas SharePoint throws on a sealed or read-only content type when the second
        /// argument is true.
        /// </summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly) { Update(); }

        /// <summary>
        /// The type is simply removed from its collection in this stub, with no check for list
        /// items that use it or for child content types, both of which make SharePoint throw
        /// instead of deleting.
        /// </summary>
        public void Delete() { Owner.Items.Remove(this); }

        internal SPContentType CopyInto(SPContentTypeCollection owner)
        {
            SPContentType c = new SPContentType(Id.NewChild(), null, Name) { Description = Description, Group = Group, Hidden = Hidden, DocumentTemplate = DocumentTemplate, Owner = owner };
            c.Parent = this;
            foreach (SPFieldLink l in FieldLinks.Items) c.FieldLinks.Items.Add(l.Copy());
            return c;
        }

        public override string ToString() { return Name; }
    }

    /// <summary>The content types of a web or list.</summary>
    public class SPContentTypeCollection : SPStubCollection<SPContentType>
    {
        private readonly SPWeb _web;
        private readonly SPList _list;

        internal SPContentTypeCollection(SPWeb web, SPList list) { _web = web; _list = list; }
        internal SPContentTypeCollection(SPWeb web, IEnumerable<SPContentType> types) { _web = web; Items.AddRange(types); }

        public SPWeb Web { get { return _list != null ? _list.ParentWeb : _web; } }
        public SPList List { get { return _list; } }

        public SPContentType this[string name] { get { return Items.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public SPContentType this[SPContentTypeId id] { get { return Items.FirstOrDefault(c => c.Id == id); } }

        /// <summary>Adds a content type; a list gets its own copy of a site content type.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            if (this[contentType.Name] != null) throw new SPDuplicateValuesFoundException("A duplicate content type \"" + contentType.Name + "\" was found.");
            if (_list != null && contentType.Owner != null && contentType.Owner.List == null)
                return AddCopy(contentType);
            contentType.Owner = this;
            Items.Add(contentType);
            if (_list != null) EnsureListFields(contentType);
            SPFarmStore.Changed();
            return contentType;
        }

        internal SPContentType AddCopy(SPContentType siteType)
        {
            SPContentType c = siteType.CopyInto(this);
            Items.Add(c);
            EnsureListFields(c);
            return c;
        }

        private void EnsureListFields(SPContentType c)
        {
            SPFieldCollection site = _list.ParentWeb.AvailableFields;
            foreach (SPFieldLink l in c.FieldLinks.Items)
                if (!_list.Fields.Contains(l.Id))
                {
                    SPField f = site.Items.FirstOrDefault(x => x.Id == l.Id);
                    if (f != null) _list.Fields.Add(f);
                }
        }

        /// <summary>The content type whose id is the closest ancestor of (or equal to) the one given.</summary>
        public SPContentTypeId BestMatch(SPContentTypeId contentTypeId)
        {
            SPContentType best = Items.Where(c => c.Id.IsChildOf(contentTypeId)).OrderBy(c => c.Id.ToString().Length).FirstOrDefault()
                ?? Items.Where(c => contentTypeId.IsChildOf(c.Id)).OrderByDescending(c => c.Id.ToString().Length).FirstOrDefault();
            return best == null ? SPContentTypeId.Empty : best.Id;
        }

        public void Delete(SPContentTypeId id)
        {
            SPContentType c = this[id];
            if (c == null) throw new ArgumentException("The content type does not exist.");
            Items.Remove(c);
        }

        /// <summary>The content types a root web starts with.</summary>
        internal static void AddBuiltIn(SPContentTypeCollection types)
        {
            SPContentType item = new SPContentType(SPBuiltInContentTypeId.Item, null, "Item") { Group = "List Content Types", Owner = types };
            item.FieldLinks.Items.Add(new SPFieldLink(types.Web.Fields[SPBuiltInFieldId.Title]));
            types.Items.Add(item);
            foreach (KeyValuePair<SPContentTypeId, string> kv in new Dictionary<SPContentTypeId, string>
            {
                { SPBuiltInContentTypeId.Document, "Document" }, { SPBuiltInContentTypeId.Folder, "Folder" }, { SPBuiltInContentTypeId.Event, "Event" },
                { SPBuiltInContentTypeId.Issue, "Issue" }, { SPBuiltInContentTypeId.Announcement, "Announcement" }, { SPBuiltInContentTypeId.Link, "Link" },
                { SPBuiltInContentTypeId.Contact, "Contact" }, { SPBuiltInContentTypeId.Message, "Message" }, { SPBuiltInContentTypeId.Task, "Task" },
                { SPBuiltInContentTypeId.WorkflowHistory, "Workflow History" }, { SPBuiltInContentTypeId.WikiDocument, "Wiki Page" },
                { SPBuiltInContentTypeId.BasicPage, "Basic Page" }, { SPBuiltInContentTypeId.WebPartPage, "Web Part Page" },
                { SPBuiltInContentTypeId.Discussion, "Discussion" }, { SPBuiltInContentTypeId.WorkflowTask, "Workflow Task" }
            })
            {
                SPContentType c = new SPContentType(kv.Key, null, kv.Value) { Group = "List Content Types", Owner = types };
                c.FieldLinks.Items.Add(new SPFieldLink(types.Web.Fields[SPBuiltInFieldId.Title]));
                types.Items.Add(c);
            }
        }
    }

    /// <summary>A reference from a content type to a field.</summary>
    public class SPFieldLink
    {
        public SPFieldLink(SPField field)
        {
            Id = field.Id; Name = field.InternalName; DisplayName = field.Title; Required = field.Required; Hidden = field.Hidden; ReadOnly = field.ReadOnlyField;
        }

        private SPFieldLink() { }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public string Customization { get; set; }
        public string SchemaXml { get { return "<FieldRef ID=\"" + Id.ToString("B") + "\" Name=\"" + Name + "\"" + (Required ? " Required=\"TRUE\"" : "") + (Hidden ? " Hidden=\"TRUE\"" : "") + " />"; } }

        internal SPFieldLink Copy() { return (SPFieldLink)MemberwiseClone(); }
    }

    /// <summary>The field links of a content type.</summary>
    public class SPFieldLinkCollection : SPStubCollection<SPFieldLink>
    {
        private readonly SPContentType _ct;
        internal SPFieldLinkCollection(SPContentType ct) { _ct = ct; }

        public SPFieldLink this[Guid id] { get { return Items.FirstOrDefault(l => l.Id == id); } }
        public SPFieldLink this[string name] { get { return Items.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)); } }

        internal bool Contains(Guid id) { return Items.Any(l => l.Id == id); }

        public void Add(SPFieldLink fieldLink)
        {
            if (Contains(fieldLink.Id)) return;
            Items.Add(fieldLink);
            if (_ct.ParentList != null && !_ct.ParentList.Fields.Contains(fieldLink.Id))
            {
                SPField f = _ct.ParentList.ParentWeb.AvailableFields.Items.FirstOrDefault(x => x.Id == fieldLink.Id);
                if (f != null) _ct.ParentList.Fields.Add(f);
            }
        }

        public void Delete(Guid id) { Items.RemoveAll(l => l.Id == id); }
        public void Delete(string fieldName) { Items.RemoveAll(l => string.Equals(l.Name, fieldName, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>Puts the named links first, in the order given.</summary>
        public void Reorder(string[] internalNames)
        {
            List<SPFieldLink> ordered = internalNames.Select(n => this[n]).Where(l => l != null).ToList();
            List<SPFieldLink> rest = Items.Where(l => !ordered.Contains(l)).ToList();
            Items.Clear(); Items.AddRange(ordered); Items.AddRange(rest);
        }
    }
}
