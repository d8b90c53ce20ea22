// Stands in for Microsoft.SharePoint.SPView, SPViewCollection, SPViewFieldCollection and SPQuery: list views and CAML queries run over the in-memory items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A view of a list.</summary>
    public class SPView
    {
        internal SPView(SPList list, string title, StringCollection fields, string query, uint rowLimit, bool paged, bool makeDefault)
        {
            ParentList = list; ID = Guid.NewGuid(); Title = title; Query = query ?? ""; RowLimit = rowLimit; Paged = paged; DefaultView = makeDefault;
            ViewFields = new SPViewFieldCollection(this);
            if (fields != null) foreach (string f in fields) ViewFields.Add(f);
            string leaf = new string((title ?? "View").Where(char.IsLetterOrDigit).ToArray());
            Url = SPUrl.Combine(list.BaseType == SPBaseType.DocumentLibrary ? SPUrl.Combine(list.RootFolder.Url, "Forms") : list.RootFolder.Url, (leaf.Length == 0 ? "View" : leaf) + ".aspx");
            Scope = SPViewScope.Default;
            Type = "HTML";
            BaseViewID = "1";
            Aggregations = ""; AggregationsStatus = "Off"; Formats = ""; ViewBody = ""; ViewData = ""; ViewHeader = ""; ViewFooter = ""; ViewEmpty = "";
            GroupByHeader = ""; GroupByFooter = ""; Toolbar = "";
        }

        public SPList ParentList { get; private set; }
        public Guid ID { get; internal set; }
        public string Title { get; set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { return SPUrl.Combine(ParentList.ParentWeb.ServerRelativeUrl, Url); } }
        public SPViewFieldCollection ViewFields { get; private set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public string RowLimitExceeded { get; set; }
        public bool Paged { get; set; }
        public bool DefaultView
        {
            get { return _default; }
            set { if (value) foreach (SPView v in ParentList.Views.Items) v._default = false; _default = value; }
        }
        private bool _default;
        public bool DefaultViewForContentType { get; set; }
        public SPContentTypeId ContentTypeId { get; set; }
        public bool Hidden { get; set; }
        public bool PersonalView { get; internal set; }
        public bool MobileView { get; set; }
        public bool MobileDefaultView { get; set; }
        public bool IncludeRootFolder { get; set; }
        public bool EditorModified { get; set; }
        public bool Threaded { get; internal set; }
        public string OpenApplicationExtension { get; set; }
        public SPViewScope Scope { get; set; }
        public string Type { get; internal set; }
        public string BaseViewID { get; internal set; }
        public string StyleID { get; private set; }
        public string ToolbarType { get; internal set; } = "Standard";
        public string ToolbarTemplateName { get; set; }
        public string Toolbar { get; set; }
        public string Aggregations { get; set; }
        public string AggregationsStatus { get; set; }
        public string Formats { get; set; }
        public string GroupByHeader { get; set; }
        public string GroupByFooter { get; set; }
        public string ViewBody { get; set; }
        public string ViewData { get; set; }
        public string ViewHeader { get; set; }
        public string ViewFooter { get; set; }
        public string ViewEmpty { get; set; }
        public string JSLink { get; set; }
        public string Method { get; set; }
        public string SchemaXml
        {
            get
            {
                // This stub writes only a few attributes and elements; SharePoint's view schema
                // carries many more, such as BaseViewID.
                return "<View Name=\"" + ID.ToString("B") + "\" DisplayName=\"" + System.Security.SecurityElement.Escape(Title) + "\" Url=\"" + ServerRelativeUrl + "\""
                    + (DefaultView ? " DefaultView=\"TRUE\"" : "") + " Type=\"" + Type + "\"><Query>" + Query + "</Query><ViewFields>"
                    + string.Concat(ViewFields.Names.Select(n => "<FieldRef Name=\"" + n + "\" />")) + "</ViewFields><RowLimit Paged=\"" + (Paged ? "TRUE" : "FALSE") + "\">" + RowLimit + "</RowLimit></View>";
            }
        }

        public void ApplyStyle(SPViewStyle viewStyle) { StyleID = viewStyle == null ? null : viewStyle.ID.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Property setters change the view at once in this stub, so Update only logs the change;
        /// in SharePoint, changes to a view are kept only when Update is called.
        /// </summary>
        public void Update() { SPChangeLog.RecordView(this, SPChangeType.Update); SPFarmStore.Changed(); }
        public void Delete() { ParentList.Views.Items.Remove(this); SPChangeLog.RecordView(this, SPChangeType.Delete); SPFarmStore.Changed(); }

        public override string ToString() { return Title; }
    }

    /// <summary>The views of a list.</summary>
    public class SPViewCollection : SPStubCollection<SPView>
    {
        private readonly SPList _list;
        internal SPViewCollection(SPList list) { _list = list; }

        public SPList List { get { return _list; } }

        public SPView this[string strDisplayName]
        {
            get
            {
                SPView v = Items.FirstOrDefault(x => string.Equals(x.Title, strDisplayName, StringComparison.OrdinalIgnoreCase));
                if (v == null) throw new ArgumentException("Value does not fall within the expected range.");
                return v;
            }
        }

        public SPView this[Guid guid]
        {
            get
            {
                SPView v = Items.FirstOrDefault(x => x.ID == guid);
                if (v == null) throw new ArgumentException("Value does not fall within the expected range.");
                return v;
            }
        }

        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            SPView v = new SPView(_list, strViewName, strCollViewFields, strQuery, iRowLimit, bPaged, bMakeViewDefault);
            Items.Add(v);
            if (bMakeViewDefault) v.DefaultView = true;
            SPChangeLog.RecordView(v, SPChangeType.Add);
            SPFarmStore.Changed();
            return v;
        }

        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault, SPViewCollection.SPViewType type, bool bPersonalView)
        {
            SPView v = Add(strViewName, strCollViewFields, strQuery, iRowLimit, bPaged, bMakeViewDefault);
            v.Type = type.ToString().ToUpperInvariant();
            v.PersonalView = bPersonalView;
            return v;
        }

        public void Delete(Guid viewId) { this[viewId].Delete(); }

        public enum SPViewType { Html = 1, Grid = 2048, Calendar = 524288, Recurrence = 8193, Chart = 131072, Gantt = 67108864 }
    }

    /// <summary>The fields a view shows, by internal name.</summary>
    public class SPViewFieldCollection : SPBaseCollection
    {
        private readonly SPView _view;
        internal readonly List<string> Names = new List<string>();

        internal SPViewFieldCollection(SPView view) { _view = view; }
        internal override IList InnerList { get { return Names; } }

        public SPView View { get { return _view; } }
        public string this[int index] { get { return Names[index]; } }
        public string SchemaXml { get { return string.Concat(Names.Select(n => "<FieldRef Name=\"" + n + "\" />")); } }

        public bool Exists(string strField) { return Names.Contains(strField, StringComparer.OrdinalIgnoreCase); }
        public void Add(string strField) { if (!Exists(strField)) Names.Add(strField); }
        public void Add(SPField field) { Add(field.InternalName); }
        public void Delete(string strField) { Names.RemoveAll(n => string.Equals(n, strField, StringComparison.OrdinalIgnoreCase)); }
        public void DeleteAll() { Names.Clear(); }
        public StringCollection ToStringCollection() { StringCollection c = new StringCollection(); c.AddRange(Names.ToArray()); return c; }
    }

    /// <summary>A query over a list: folder, scope, CAML filter and order, row limit.</summary>
    public class SPQuery
    {
        public SPQuery() { Query = ""; ViewAttributes = ""; ViewFields = ""; }
        public SPQuery(SPView view) : this()
        {
            Query = view.Query;
            RowLimit = view.RowLimit;
            ViewAttributes = "Scope=\"" + view.Scope + "\"";
        }
        public SPQuery(SPQuery query) : this()
        {
            Query = query.Query; ViewAttributes = query.ViewAttributes; ViewFields = query.ViewFields; RowLimit = query.RowLimit; Folder = query.Folder;
        }

        public string Query { get; set; }
        public string ViewAttributes { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
        public int MeetingInstanceId { get; set; }
        public bool DatesInUtc { get; set; }
        public string Lists { get; set; }
        public string Webs { get; set; }
        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }

        /// <summary>The items of the list that the query selects.</summary>
        internal static IEnumerable<SPListItem> Run(SPList list, SPQuery q)
        {
            string attrs = q.ViewAttributes ?? "";
            bool recursive = attrs.Contains("Recursive");
            bool all = attrs.Contains("RecursiveAll");
            bool filesOnly = attrs.Contains("FilesOnly");
            SPFolder folder = q.Folder ?? list.RootFolder;
            IEnumerable<SPListItem> items = list.AllItems.Where(i =>
                recursive ? SPUrl.IsUnder(i.InFolder.ServerRelativeUrl, folder.ServerRelativeUrl) : SPUrl.Same(i.InFolder.ServerRelativeUrl, folder.ServerRelativeUrl));
            if (filesOnly || (recursive && !all)) items = items.Where(i => i.FileSystemObjectType != SPFileSystemObjectType.Folder);
            XElement root = null;
            if (!string.IsNullOrWhiteSpace(q.Query))
            {
                try { root = XElement.Parse("<Query>" + q.Query + "</Query>"); } catch (System.Xml.XmlException) { throw new SPException("Cannot complete this action. The query is not valid."); }
            }
            if (root != null)
            {
                XElement where = root.Element("Where");
                if (where != null && where.HasElements) items = items.Where(i => Match(i, where.Elements().First()));
                XElement orderBy = root.Element("OrderBy");
                if (orderBy != null)
                {
                    IOrderedEnumerable<SPListItem> ordered = null;
                    foreach (XElement f in orderBy.Elements("FieldRef"))
                    {
                        string name = (string)f.Attribute("Name");
                        bool desc = string.Equals((string)f.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                        Func<SPListItem, IComparable> key = i => Comparable(Value(i, name));
                        ordered = ordered == null ? (desc ? items.OrderByDescending(key, Comparer<IComparable>.Default) : items.OrderBy(key, Comparer<IComparable>.Default))
                            : (desc ? ordered.ThenByDescending(key, Comparer<IComparable>.Default) : ordered.ThenBy(key, Comparer<IComparable>.Default));
                    }
                    if (ordered != null) items = ordered;
                }
            }
            else
            {
                items = items.OrderBy(i => i.ID);
            }
            List<SPListItem> result = items.ToList();
            // ListItemCollectionPosition is never read in this stub, so there is no paging: every
            // run returns the first RowLimit items, whereas SharePoint resumes after the given
            // position.
            if (q.RowLimit > 0 && result.Count > q.RowLimit) result = result.Take((int)q.RowLimit).ToList();
            return result;
        }

        private static object Value(SPListItem item, string name)
        {
            try { return item[name]; } catch (ArgumentException) { return null; }
        }

        private static IComparable Comparable(object v)
        {
            if (v == null) return "";
            if (v is DateTime) return ((DateTime)v).Ticks.ToString("D20");
            if (v is int || v is double || v is long || v is decimal) return Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("000000000000000.000000", CultureInfo.InvariantCulture);
            return v.ToString();
        }

        /// <summary>Whether the item meets a CAML condition.</summary>
        private static bool Match(SPListItem item, XElement cond)
        {
            string op = cond.Name.LocalName;
            if (op == "And") return cond.Elements().All(c => Match(item, c));
            if (op == "Or") return cond.Elements().Any(c => Match(item, c));
            XElement fieldRef = cond.Element("FieldRef");
            string name = fieldRef == null ? null : (string)fieldRef.Attribute("Name");
            bool lookupId = fieldRef != null && string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            object raw = name == null ? null : Value(item, name);
            if (raw is SPContentTypeId) raw = raw.ToString();
            string actual = raw == null ? null : (raw is DateTime ? ((DateTime)raw).ToString("s") : Convert.ToString(raw, CultureInfo.InvariantCulture));
            if (lookupId && actual != null && actual.Contains(";#")) actual = actual.Substring(0, actual.IndexOf(";#", StringComparison.Ordinal));
            else if (actual != null && actual.Contains(";#") && !(raw is string && name == "ContentTypeId")) { string[] p = actual.Split(new[] { ";#" }, StringSplitOptions.None); if (p.Length == 2) actual = p[1]; }
            XElement valueEl = cond.Element("Value");
            // Today is taken as the current date with no offset in this stub; SharePoint also
            // honours an OffsetDays attribute on Today.
            string expected = valueEl == null ? null : (valueEl.Element("Today") != null ? DateTime.Today.ToString("s") : valueEl.Value);
            if (valueEl != null && valueEl.Element("UserID") != null) expected = item.Web.CurrentUser.ID.ToString(CultureInfo.InvariantCulture);
            switch (op)
            {
                case "IsNull": return string.IsNullOrEmpty(actual);
                case "IsNotNull": return !string.IsNullOrEmpty(actual);
                case "Eq": return Compare(actual, expected, raw) == 0;
                case "Neq": return Compare(actual, expected, raw) != 0;
                case "Gt": return actual != null && Compare(actual, expected, raw) > 0;
                case "Geq": return actual != null && Compare(actual, expected, raw) >= 0;
                case "Lt": return actual != null && Compare(actual, expected, raw) < 0;
                case "Leq": return actual != null && Compare(actual, expected, raw) <= 0;
                case "Contains": return actual != null && expected != null && actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return actual != null && expected != null && actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "In":
                    XElement values = cond.Element("Values");
                    return values != null && values.Elements("Value").Any(v => Compare(actual, v.Value, raw) == 0);
                // Operators not handled above, such as Membership, DateRangesOverlap or Includes,
                // match every item in this stub, whereas SharePoint evaluates them.
                default: return true;
            }
        }

        private static int Compare(string actual, string expected, object raw)
        {
            if (actual == null || expected == null) return actual == expected ? 0 : (actual == null ? -1 : 1);
            double a, b;
            if ((raw is int || raw is double || raw is long || raw is decimal || raw is uint) && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                return Convert.ToDouble(raw, CultureInfo.InvariantCulture).CompareTo(b);
            DateTime da, db;
            if (raw is DateTime && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out db)) return ((DateTime)raw).CompareTo(db);
            if (raw is bool) return string.Equals(((bool)raw) ? "1" : "0", expected == "TRUE" || expected == "True" || expected == "1" ? "1" : "0") ? 0 : 1;
            if (double.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out a) && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b)) return a.CompareTo(b);
            if (DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out da) && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out db)) return da.CompareTo(db);
            return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

}
