// Stands in for Microsoft.SharePoint.SPField, its typed subclasses, field values and SPFieldCollection: site and list columns of the in-memory webs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8,
        Number = 9, Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16,
        Calculated = 17, File = 18, Attachments = 19, User = 20, Recurrence = 21, CrossProjectLink = 22, ModStat = 23,
        Error = 24, ContentTypeId = 25, PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28, AllDayEvent = 29,
        WorkflowEventType = 30, Geolocation = 31, OutcomeChoice = 32, MaxItems = 33
    }

    public enum SPDateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }

    [Flags]
    public enum SPAddFieldOptions { Default = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    /// <summary>A column of a web or list.</summary>
    public class SPField
    {
        private readonly SPFieldCollection _fields;

        public SPField(SPFieldCollection fields, string fieldName) : this(fields, SPFieldType.Text.ToString(), fieldName) { }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            _fields = fields;
            Id = Guid.NewGuid();
            Title = displayName;
            InternalName = SPFieldCollection.MakeInternalName(displayName);
            StaticName = InternalName;
            TypeAsString = typeName;
            SPFieldType t;
            Type = Enum.TryParse(typeName, out t) ? t : (typeName == "Note" ? SPFieldType.Note : SPFieldType.Text);
            Group = "Custom Columns";
            CanBeDeleted = true;
            CanToggleHidden = true;
        }

        internal SPFieldCollection Collection { get { return _fields; } }
        public Guid Id { get; internal set; }
        public string Title { get; set; }
        public string InternalName { get; internal set; }
        public string StaticName { get; set; }
        public SPFieldType Type { get; set; }
        public string TypeAsString { get; internal set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnlyField { get; set; }
        public bool Sealed { get; set; }
        public bool CanBeDeleted { get; internal set; }
        public bool CanToggleHidden { get; internal set; }
        public bool Indexed { get; set; }
        public bool EnforceUniqueValues { get; set; }
        public string DefaultValue { get; set; }
        public string AuthoringInfo { get { return ""; } }
        public string[] FieldReferences { get { return null; } }
        public string JSLink { get; set; }
        public string ValidationFormula { get; set; }
        public SPList ParentList { get { return _fields == null ? null : _fields.List; } }
        public string SourceId { get; internal set; }
        public int Version { get; internal set; } = 1;

        /// <summary>The .NET type of the field's values.</summary>
        public virtual Type FieldValueType
        {
            get
            {
                switch (Type)
                {
                    case SPFieldType.Integer: case SPFieldType.Counter: return typeof(int);
                    case SPFieldType.Number: case SPFieldType.Currency: return typeof(double);
                    case SPFieldType.DateTime: return typeof(DateTime);
                    case SPFieldType.Boolean: case SPFieldType.AllDayEvent: case SPFieldType.Recurrence: case SPFieldType.Attachments: return typeof(bool);
                    case SPFieldType.Guid: return typeof(Guid);
                    case SPFieldType.URL: return typeof(SPFieldUrlValue);
                    case SPFieldType.Lookup: return typeof(SPFieldLookupValue);
                    case SPFieldType.User: return typeof(SPFieldUserValue);
                    case SPFieldType.MultiChoice: return typeof(SPFieldMultiChoiceValue);
                    default: return typeof(string);
                }
            }
        }

        internal Dictionary<string, string> ExtraAttributes = new Dictionary<string, string>();

        /// <summary>The field's definition as CAML.</summary>
        public string SchemaXml
        {
            get
            {
                XElement e = new XElement("Field",
                    new XAttribute("ID", Id.ToString("B")), new XAttribute("Type", TypeAsString), new XAttribute("Name", InternalName),
                    new XAttribute("StaticName", StaticName ?? InternalName), new XAttribute("DisplayName", Title ?? InternalName),
                    new XAttribute("Required", Required ? "TRUE" : "FALSE"), new XAttribute("Hidden", Hidden ? "TRUE" : "FALSE"));
                if (!string.IsNullOrEmpty(Group)) e.Add(new XAttribute("Group", Group));
                if (!string.IsNullOrEmpty(Description)) e.Add(new XAttribute("Description", Description));
                foreach (KeyValuePair<string, string> kv in ExtraAttributes) if (e.Attribute(kv.Key) == null) e.Add(new XAttribute(kv.Key, kv.Value));
                AddSchema(e);
                if (!string.IsNullOrEmpty(DefaultValue)) e.Add(new XElement("Default", DefaultValue));
                return e.ToString(SaveOptions.DisableFormatting);
            }
            set { SPFieldCollection.ApplySchema(this, XElement.Parse(value)); }
        }

        internal virtual void AddSchema(XElement e) { }

        public virtual object GetFieldValue(string value) { return value; }
        public virtual string GetFieldValueAsText(object value) { return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture); }

        public virtual void Update() { Version++; SPFarmStore.Changed(); }
        /// <summary>
        /// pushChangesToLists is ignored; this only raises Version. List copies made through Add
        /// are separate objects and keep the schema they were copied with. In SharePoint, passing
        /// true also pushes the change to the lists that use the site column.
        /// </summary>
        public virtual void Update(bool pushChangesToLists) { Update(); }

        public void Delete()
        {
            if (!CanBeDeleted) throw new SPException("The field " + InternalName + " can't be deleted.");
            _fields.Items.Remove(this);
            SPFarmStore.Changed();
        }

        public override string ToString() { return Title; }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, "Text", fieldName) { }
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public int MaxLength { get; set; } = 255;
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName) : base(fields, "Note", fieldName) { }
        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public bool RichText { get; set; }
    }

    public class SPFieldNumber : SPField
    {
        public SPFieldNumber(SPFieldCollection fields, string fieldName) : base(fields, "Number", fieldName) { }
        public SPFieldNumber(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldCurrency : SPFieldNumber
    {
        public SPFieldCurrency(SPFieldCollection fields, string fieldName) : base(fields, "Currency", fieldName) { }
        public SPFieldCurrency(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldBoolean : SPField
    {
        public SPFieldBoolean(SPFieldCollection fields, string fieldName) : base(fields, "Boolean", fieldName) { }
        public SPFieldBoolean(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldDateTime : SPField
    {
        public SPFieldDateTime(SPFieldCollection fields, string fieldName) : base(fields, "DateTime", fieldName) { }
        public SPFieldDateTime(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public SPDateTimeFieldFormatType DisplayFormat { get; set; } = SPDateTimeFieldFormatType.DateTime;
        internal override void AddSchema(XElement e) { e.SetAttributeValue("Format", DisplayFormat.ToString()); }
    }

    public class SPFieldChoice : SPField
    {
        public SPFieldChoice(SPFieldCollection fields, string fieldName) : base(fields, "Choice", fieldName) { }
        public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public System.Collections.Specialized.StringCollection Choices { get; } = new System.Collections.Specialized.StringCollection();
        internal override void AddSchema(XElement e) { e.Add(new XElement("CHOICES", Choices.Cast<string>().Select(c => new XElement("CHOICE", c)))); }
    }

    public class SPFieldMultiChoice : SPFieldChoice
    {
        public SPFieldMultiChoice(SPFieldCollection fields, string fieldName) : base(fields, "MultiChoice", fieldName) { }
        public SPFieldMultiChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldUrl : SPField
    {
        public SPFieldUrl(SPFieldCollection fields, string fieldName) : base(fields, "URL", fieldName) { }
        public SPFieldUrl(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public override object GetFieldValue(string value) { return string.IsNullOrEmpty(value) ? null : new SPFieldUrlValue(value); }
    }

    public class SPFieldCalculated : SPField
    {
        public SPFieldCalculated(SPFieldCollection fields, string fieldName) : base(fields, "Calculated", fieldName) { }
        public SPFieldCalculated(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public string Formula { get; set; }
    }

    public class SPFieldComputed : SPField
    {
        public SPFieldComputed(SPFieldCollection fields, string fieldName) : base(fields, "Computed", fieldName) { }
        public SPFieldComputed(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldModStat : SPField
    {
        public SPFieldModStat(SPFieldCollection fields, string fieldName) : base(fields, "ModStat", fieldName) { }
        public SPFieldModStat(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    /// <summary>A column whose values point at items of another list.</summary>
    public class SPFieldLookup : SPField
    {
        public SPFieldLookup(SPFieldCollection fields, string fieldName) : base(fields, "Lookup", fieldName) { }
        public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public string LookupList { get; set; }
        public Guid LookupWebId { get; set; }
        public string LookupField { get; set; } = "Title";
        public bool AllowMultipleValues { get; set; }
        public bool CountRelated { get; set; }
        public string PrimaryFieldId { get; set; }
        public override Type FieldValueType { get { return AllowMultipleValues ? typeof(SPFieldLookupValueCollection) : typeof(SPFieldLookupValue); } }
        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            return AllowMultipleValues ? (object)new SPFieldLookupValueCollection(value) : new SPFieldLookupValue(value);
        }
        internal override void AddSchema(XElement e)
        {
            if (LookupList != null) e.SetAttributeValue("List", LookupList);
            e.SetAttributeValue("ShowField", LookupField);
            if (LookupWebId != Guid.Empty) e.SetAttributeValue("WebId", LookupWebId.ToString("B"));
            if (AllowMultipleValues) e.SetAttributeValue("Mult", "TRUE");
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        public SPFieldUser(SPFieldCollection fields, string fieldName) : base(fields, "User", fieldName) { }
        public SPFieldUser(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        public override Type FieldValueType { get { return AllowMultipleValues ? typeof(SPFieldUserValueCollection) : typeof(SPFieldUserValue); } }
        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            SPWeb web = Collection == null ? null : Collection.Web;
            return AllowMultipleValues ? (object)new SPFieldUserValueCollection(web, value) : new SPFieldUserValue(web, value);
        }
    }

    /// <summary>"id;#value" of a lookup column.</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue() { }
        public SPFieldLookupValue(int lookupId, string lookupValue) { LookupId = lookupId; LookupValue = lookupValue; }
        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int i = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            int id;
            if (i < 0) { if (int.TryParse(fieldValue, out id)) LookupId = id; else LookupValue = fieldValue; return; }
            int.TryParse(fieldValue.Substring(0, i), out id);
            LookupId = id;
            LookupValue = fieldValue.Substring(i + 2);
        }
        public int LookupId { get; set; }
        public string LookupValue { get; protected set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection() { }
        public SPFieldLookupValueCollection(string fieldValue)
        {
            foreach (string pair in SplitPairs(fieldValue)) Add(new SPFieldLookupValue(pair));
        }

        internal static IEnumerable<string> SplitPairs(string value)
        {
            if (string.IsNullOrEmpty(value)) yield break;
            string[] parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2) yield return parts[i] + ";#" + parts[i + 1];
        }

        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }

    /// <summary>"id;#name" of a user column; the user is found in the web's site.</summary>
    public class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb _web;
        public SPFieldUserValue() { }
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { _web = web; }
        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { _web = web; }

        public SPUser User
        {
            get
            {
                if (_web == null) return null;
                SPUser user = _web.S.Site.Principals.OfType<SPUser>().FirstOrDefault(u => u.ID == LookupId);
                if (user == null && !string.IsNullOrEmpty(LookupValue))
                    user = _web.S.Site.Principals.OfType<SPUser>().FirstOrDefault(u => string.Equals(u.Name, LookupValue, StringComparison.OrdinalIgnoreCase) || string.Equals(u.LoginName, LookupValue, StringComparison.OrdinalIgnoreCase));
                return user;
            }
        }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection() { }
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            foreach (string pair in SPFieldLookupValueCollection.SplitPairs(fieldValue)) Add(new SPFieldUserValue(web, pair));
        }
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }

    /// <summary>"url, description" of a hyperlink column.</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue() { }
        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int i = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            if (i < 0) { Url = fieldValue; Description = fieldValue; }
            else { Url = fieldValue.Substring(0, i); Description = fieldValue.Substring(i + 2); }
        }
        public string Url { get; set; }
        public string Description { get; set; }
        public override string ToString() { return Url + ", " + Description; }
    }

    /// <summary>";#a;#b;#" values of a multi-column field.</summary>
    public class SPFieldMultiColumnValue
    {
        protected readonly List<string> Values = new List<string>();
        public SPFieldMultiColumnValue() { }
        public SPFieldMultiColumnValue(int numberOfColumns) { for (int i = 0; i < numberOfColumns; i++) Values.Add(""); }
        public SPFieldMultiColumnValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            Values.AddRange(fieldValue.Trim().TrimStart(';', '#').TrimEnd('#', ';').Split(new[] { ";#" }, StringSplitOptions.None));
        }
        public int Count { get { return Values.Count; } }
        public string this[int index] { get { return Values[index]; } set { while (Values.Count <= index) Values.Add(""); Values[index] = value; } }
        public void Add(string value) { Values.Add(value); }
        public override string ToString() { return Values.Count == 0 ? "" : ";#" + string.Join(";#", Values) + ";#"; }
    }

    public class SPFieldMultiChoiceValue : SPFieldMultiColumnValue
    {
        public SPFieldMultiChoiceValue() { }
        public SPFieldMultiChoiceValue(string fieldValue) : base(fieldValue) { }
    }

    /// <summary>Ids of the built-in fields.</summary>
    public static class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid ContentTypeId = new Guid("03e45e84-1992-4d42-9116-26f756012634");
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
        public static readonly Guid Notes = new Guid("e241f186-9b94-415c-9f66-255ce7f86235");
        public static readonly Guid WikiField = new Guid("c33527b4-d920-4587-b791-45024d00068a");
        public static readonly Guid Body = new Guid("7662cd2c-f069-4dba-9e35-082cf976e170");
        public static readonly Guid _ModerationStatus = new Guid("fdc3b2ed-5bf2-4835-a4bc-b885f3396a61");
        public static readonly Guid _UIVersionString = new Guid("dce8262a-3ae9-45aa-aab4-83bd75fb738a");
        public static readonly Guid UniqueId = new Guid("4b7403de-8d94-43e8-9f0f-137a3e298126");
        public static readonly Guid LinkTitle = new Guid("82642ec8-ef9b-478f-acf9-31f7d45fbc31");
        public static readonly Guid Attachments = new Guid("67df98f4-9dec-48ff-a553-29bece9c5bf4");
        public static readonly Guid AssignedTo = new Guid("53101f38-dd2e-458c-b245-0c236cc13d1a");
        public static readonly Guid EMail = new Guid("fce16b4c-fe53-4793-aaab-b4892e736d15");
        public static readonly Guid ProgId = new Guid("c5c4b81c-f1d9-4b43-a6a2-090df32ebb68");
    }

    /// <summary>The columns of a web or list.</summary>
    public class SPFieldCollection : SPStubCollection<SPField>
    {
        private readonly SPWeb _web;
        private readonly SPList _list;

        internal SPFieldCollection(SPWeb web, SPList list) { _web = web; _list = list; }
        internal SPFieldCollection(SPWeb web, SPList list, IEnumerable<SPField> fields) : this(web, list) { Items.AddRange(fields); }

        public SPWeb Web { get { return _list != null ? _list.ParentWeb : _web; } }
        public SPList List { get { return _list; } }
        public string SchemaXml { get { return "<Fields>" + string.Concat(Items.Select(f => f.SchemaXml)) + "</Fields>"; } }

        /// <summary>A field by title, internal name or static name.</summary>
        public SPField this[string strDisplayName]
        {
            get
            {
                // Falls back to the internal name when no title matches. SharePoint's string
                // indexer matches the display name only, so a lookup by internal name that works
                // here can throw there.
                SPField f = Items.FirstOrDefault(x => string.Equals(x.Title, strDisplayName, StringComparison.OrdinalIgnoreCase))
                    ?? Items.FirstOrDefault(x => string.Equals(x.InternalName, strDisplayName, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return f;
            }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField f = Items.FirstOrDefault(x => x.Id == id);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return f;
            }
        }

        public SPField GetField(string strName)
        {
            SPField f = Items.FirstOrDefault(x => string.Equals(x.InternalName, strName, StringComparison.OrdinalIgnoreCase))
                ?? Items.FirstOrDefault(x => string.Equals(x.Title, strName, StringComparison.OrdinalIgnoreCase))
                ?? Items.FirstOrDefault(x => string.Equals(x.StaticName, strName, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
            return f;
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField f = Items.FirstOrDefault(x => string.Equals(x.InternalName, strName, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
            return f;
        }

        public SPField TryGetFieldByStaticName(string staticName) { return Items.FirstOrDefault(x => string.Equals(x.StaticName, staticName, StringComparison.OrdinalIgnoreCase)); }

        public bool ContainsField(string fieldName)
        {
            return Items.Any(x => string.Equals(x.InternalName, fieldName, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Title, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(Guid id) { return Items.Any(x => x.Id == id); }

        internal static string MakeInternalName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return displayName;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in displayName)
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else sb.Append("_x").Append(((int)c).ToString("x4")).Append('_');
            string s = sb.ToString();
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }

        private string Unique(string internalName)
        {
            string name = internalName; int n = 0;
            while (Items.Any(x => string.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase))) name = internalName + (n++ == 0 ? "0" : n.ToString(CultureInfo.InvariantCulture));
            return name;
        }

        /// <summary>Adds a field; gives back its internal name.</summary>
        public string Add(SPField field)
        {
            if (field.InternalName == null) field.InternalName = MakeInternalName(field.Title);
            field.InternalName = Unique(field.InternalName);
            if (string.IsNullOrEmpty(field.StaticName)) field.StaticName = field.InternalName;
            SPField copy = Adopt(field);
            Items.Add(copy);
            if (_list != null) { foreach (SPContentType ct in _list.ContentTypes.Items) if (!ct.FieldLinks.Contains(copy.Id)) ct.FieldLinks.Add(new SPFieldLink(copy)); }
            SPFarmStore.Changed();
            return copy.InternalName;
        }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            SPField f = Create(this, type.ToString(), strDisplayName);
            f.Required = bRequired;
            return Add(f);
        }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired, bool bCompactName, System.Collections.Specialized.StringCollection choices)
        {
            SPField f = Create(this, type.ToString(), strDisplayName);
            f.Required = bRequired;
            SPFieldChoice c = f as SPFieldChoice;
            if (c != null && choices != null) foreach (string s in choices) c.Choices.Add(s);
            return Add(f);
        }

        public string AddLookup(string displayName, Guid lookupListId, bool bRequired)
        {
            SPFieldLookup f = new SPFieldLookup(this, "Lookup", displayName) { LookupList = lookupListId.ToString("B"), Required = bRequired };
            return Add(f);
        }

        public string AddLookup(string displayName, Guid lookupListId, Guid lookupWebId, bool bRequired)
        {
            SPFieldLookup f = new SPFieldLookup(this, "Lookup", displayName) { LookupList = lookupListId.ToString("B"), LookupWebId = lookupWebId, Required = bRequired };
            return Add(f);
        }

        public string AddDependentLookup(string displayName, Guid primaryLookupFieldId)
        {
            SPFieldLookup primary = (SPFieldLookup)this[primaryLookupFieldId];
            SPFieldLookup f = new SPFieldLookup(this, "Lookup", displayName) { LookupList = primary.LookupList, LookupWebId = primary.LookupWebId, PrimaryFieldId = primaryLookupFieldId.ToString() };
            return Add(f);
        }

        public string AddFieldAsXml(string strXml) { return AddFieldAsXml(strXml, false, SPAddFieldOptions.Default); }

        /// <summary>Adds a field from its CAML definition; gives back its internal name.</summary>
        public string AddFieldAsXml(string schemaXml, bool addToDefaultView, SPAddFieldOptions op)
        {
            XElement e = XElement.Parse(schemaXml);
            string type = (string)e.Attribute("Type") ?? "Text";
            SPField f = Create(this, type, (string)e.Attribute("DisplayName") ?? (string)e.Attribute("Name"));
            ApplySchema(f, e);
            // When Name is given, this stub keeps it even without AddFieldInternalNameHint.
            // SharePoint ignores Name unless that flag is set and builds the internal name from
            // DisplayName instead.
            if ((op & SPAddFieldOptions.AddFieldInternalNameHint) == 0 && (string)e.Attribute("Name") == null)
                f.InternalName = MakeInternalName(f.Title);
            if (Items.Any(x => x.Id == f.Id)) throw new SPException("A duplicate field name \"" + f.InternalName + "\" was found.");
            // AddFieldInternalNameHint is the only flag of op read here. AddToNoContentType,
            // AddToDefaultContentType, AddToAllContentTypes and AddFieldToDefaultView change
            // nothing, because Add links the field to every content type of the list, and the
            // default view gets it only through addToDefaultView. In SharePoint these flags choose
            // which content types get the field and can add it to the default view.
            string name = Add(f);
            if (addToDefaultView && _list != null && _list.DefaultView != null) _list.DefaultView.ViewFields.Add(name);
            return name;
        }

        internal static void ApplySchema(SPField f, XElement e)
        {
            Guid id;
            if (Guid.TryParse((string)e.Attribute("ID") ?? "", out id)) f.Id = id;
            if (e.Attribute("Name") != null) f.InternalName = (string)e.Attribute("Name");
            if (e.Attribute("StaticName") != null) f.StaticName = (string)e.Attribute("StaticName"); else if (f.StaticName == null) f.StaticName = f.InternalName;
            if (e.Attribute("DisplayName") != null) f.Title = (string)e.Attribute("DisplayName");
            if (e.Attribute("Group") != null) f.Group = (string)e.Attribute("Group");
            if (e.Attribute("Description") != null) f.Description = (string)e.Attribute("Description");
            f.Required = string.Equals((string)e.Attribute("Required"), "TRUE", StringComparison.OrdinalIgnoreCase);
            f.Hidden = string.Equals((string)e.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase);
            f.ReadOnlyField = string.Equals((string)e.Attribute("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase);
            XElement def = e.Element("Default");
            if (def != null) f.DefaultValue = def.Value;
            SPFieldLookup lookup = f as SPFieldLookup;
            if (lookup != null)
            {
                if (e.Attribute("List") != null) lookup.LookupList = (string)e.Attribute("List");
                if (e.Attribute("ShowField") != null) lookup.LookupField = (string)e.Attribute("ShowField");
                if (Guid.TryParse((string)e.Attribute("WebId") ?? "", out id)) lookup.LookupWebId = id;
                lookup.AllowMultipleValues = string.Equals((string)e.Attribute("Mult"), "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            SPFieldChoice choice = f as SPFieldChoice;
            if (choice != null && e.Element("CHOICES") != null)
            {
                choice.Choices.Clear();
                foreach (XElement c in e.Element("CHOICES").Elements("CHOICE")) choice.Choices.Add(c.Value);
            }
            SPFieldDateTime dt = f as SPFieldDateTime;
            if (dt != null && (string)e.Attribute("Format") == "DateOnly") dt.DisplayFormat = SPDateTimeFieldFormatType.DateOnly;
            string[] known = { "ID", "Name", "StaticName", "DisplayName", "Group", "Description", "Required", "Hidden", "ReadOnly", "Type", "List", "ShowField", "WebId", "Mult", "Format" };
            foreach (XAttribute a in e.Attributes()) if (!known.Contains(a.Name.LocalName)) f.ExtraAttributes[a.Name.LocalName] = a.Value;
        }

        /// <summary>The SPField subclass for a type name.</summary>
        internal static SPField Create(SPFieldCollection fields, string type, string displayName)
        {
            switch (type)
            {
                case "Text": return new SPFieldText(fields, type, displayName);
                case "Note": return new SPFieldMultiLineText(fields, type, displayName);
                case "Number": case "Integer": return new SPFieldNumber(fields, type, displayName);
                case "Currency": return new SPFieldCurrency(fields, type, displayName);
                case "Boolean": return new SPFieldBoolean(fields, type, displayName);
                case "DateTime": return new SPFieldDateTime(fields, type, displayName);
                case "Choice": return new SPFieldChoice(fields, type, displayName);
                case "MultiChoice": return new SPFieldMultiChoice(fields, type, displayName);
                case "URL": return new SPFieldUrl(fields, type, displayName);
                case "Calculated": return new SPFieldCalculated(fields, type, displayName);
                case "Computed": return new SPFieldComputed(fields, type, displayName);
                case "ModStat": return new SPFieldModStat(fields, type, displayName);
                case "Lookup": case "LookupMulti": return new SPFieldLookup(fields, "Lookup", displayName) { AllowMultipleValues = type == "LookupMulti" };
                case "User": case "UserMulti": return new SPFieldUser(fields, "User", displayName) { AllowMultipleValues = type == "UserMulti" };
                default: return new SPField(fields, type, displayName);
            }
        }

        /// <summary>The field as a member of this collection (a list gets its own copy of a site column).</summary>
        private SPField Adopt(SPField field)
        {
            if (field.Collection == this) return field;
            SPField copy = Create(this, field.TypeAsString, field.Title);
            copy.SchemaXml = field.SchemaXml;
            copy.Id = field.Id;
            copy.InternalName = field.InternalName;
            copy.StaticName = field.StaticName;
            copy.SourceId = _web != null && _list == null ? _web.ID.ToString("B") : field.SourceId;
            copy.CanBeDeleted = field.CanBeDeleted;
            return copy;
        }

        public void Delete(string strName) { GetField(strName).Delete(); }

        internal void AddBuiltIn(string internalName, string title, SPFieldType type, Guid id, bool hidden, bool readOnly)
        {
            SPField f = Create(this, type.ToString(), title);
            f.InternalName = internalName; f.StaticName = internalName; f.Id = id; f.Hidden = hidden; f.ReadOnlyField = readOnly;
            f.CanBeDeleted = false; f.Group = "_Hidden";
            Items.Add(f);
        }

        /// <summary>The site columns a root web starts with.</summary>
        internal static void AddSiteColumns(SPFieldCollection fields)
        {
            fields.AddBuiltIn("Title", "Title", SPFieldType.Text, SPBuiltInFieldId.Title, false, false);
            fields.AddBuiltIn("Notes", "Notes", SPFieldType.Note, SPBuiltInFieldId.Notes, false, false);
            fields.AddBuiltIn("WikiField", "Wiki Content", SPFieldType.Note, SPBuiltInFieldId.WikiField, false, false);
            fields.AddBuiltIn("Body", "Body", SPFieldType.Note, SPBuiltInFieldId.Body, false, false);
            fields.AddBuiltIn("AssignedTo", "Assigned To", SPFieldType.User, SPBuiltInFieldId.AssignedTo, false, false);
            fields.AddBuiltIn("EMail", "E-Mail", SPFieldType.Text, SPBuiltInFieldId.EMail, false, false);
        }

        /// <summary>The columns every list starts with.</summary>
        internal static void AddListColumns(SPList list)
        {
            SPFieldCollection f = list.Fields;
            f.AddBuiltIn("ID", "ID", SPFieldType.Counter, SPBuiltInFieldId.ID, false, true);
            f.AddBuiltIn("ContentTypeId", "Content Type ID", SPFieldType.ContentTypeId, SPBuiltInFieldId.ContentTypeId, true, true);
            f.AddBuiltIn("ContentType", "Content Type", SPFieldType.Computed, SPBuiltInFieldId.ContentType, false, true);
            f.AddBuiltIn("Title", list.BaseType == SPBaseType.DocumentLibrary ? "Title" : "Title", SPFieldType.Text, SPBuiltInFieldId.Title, false, false);
            f.AddBuiltIn("Modified", "Modified", SPFieldType.DateTime, SPBuiltInFieldId.Modified, false, true);
            f.AddBuiltIn("Created", "Created", SPFieldType.DateTime, SPBuiltInFieldId.Created, false, true);
            f.AddBuiltIn("Author", "Created By", SPFieldType.User, SPBuiltInFieldId.Author, false, true);
            f.AddBuiltIn("Editor", "Modified By", SPFieldType.User, SPBuiltInFieldId.Editor, false, true);
            f.AddBuiltIn("_ModerationStatus", "Approval Status", SPFieldType.ModStat, SPBuiltInFieldId._ModerationStatus, true, true);
            f.AddBuiltIn("_UIVersionString", "Version", SPFieldType.Text, SPBuiltInFieldId._UIVersionString, false, true);
            f.AddBuiltIn("UniqueId", "Unique Id", SPFieldType.Lookup, SPBuiltInFieldId.UniqueId, true, true);
            f.AddBuiltIn("FileLeafRef", "Name", SPFieldType.File, SPBuiltInFieldId.FileLeafRef, list.BaseType != SPBaseType.DocumentLibrary, false);
            f.AddBuiltIn("FileRef", "URL Path", SPFieldType.Lookup, SPBuiltInFieldId.FileRef, true, true);
            f.AddBuiltIn("LinkTitle", "Title", SPFieldType.Computed, SPBuiltInFieldId.LinkTitle, false, true);
            f.AddBuiltIn("Attachments", "Attachments", SPFieldType.Attachments, SPBuiltInFieldId.Attachments, list.BaseType == SPBaseType.DocumentLibrary, true);
            foreach (SPField field in f.Items) if (field.InternalName == "Author" || field.InternalName == "Editor") ((SPFieldUser)field).LookupList = "UserInfo";
        }
    }
}
