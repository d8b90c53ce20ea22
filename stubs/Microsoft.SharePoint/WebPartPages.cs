// Stands in for Microsoft.SharePoint.WebPartPages: the web parts of a page (SPLimitedWebPartManager, SharePoint's WebPart classes, connections), kept with the page's file in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using AspWebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>SharePoint's own web part base: a storage key and a zone.</summary>
    public class WebPart : AspWebPart
    {
        public Guid StorageKey { get; internal set; } = Guid.NewGuid();
        public string ZoneID { get; set; }
        public int PartOrder { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class ListViewWebPart : WebPart
    {
        public string ListName { get; set; }
        public string ViewGuid { get; set; }
        public string ListViewXml { get; set; }
        public ViewType ViewType { get; set; }
        public Guid ListId { get { Guid g; return Guid.TryParse(ListName, out g) ? g : Guid.Empty; } set { ListName = value.ToString("B").ToUpperInvariant(); } }
        public Guid WebId { get; set; }
        public string DetailLink { get; set; }
    }

    public enum ViewType { None = 0, Html = 1, Grid = 2, Calendar = 3, Recurrence = 4, Chart = 5, Gantt = 6 }

    public class BaseXsltListWebPart : DataFormWebPart
    {
        public Guid ListId { get; set; }
        public string ListName { get; set; }
        public string ViewGuid { get; set; }
    }

    public class XsltListViewWebPart : BaseXsltListWebPart { }

    public class DataFormWebPart : WebPart
    {
        public string Xsl { get; set; }
        public string XslLink { get; set; }
        public string DataSourcesString { get; set; }
        public string ListName { get; set; }
        public string DataFields { get; set; }
        public string ParameterBindings { get; set; }
    }

    public class ListFormWebPart : WebPart
    {
        public Guid ListId { get; set; }
        public string ListName { get; set; }
        public Microsoft.SharePoint.WebControls.SPControlMode ControlMode { get; set; }
        public string TemplateName { get; set; }
        public int FormType { get; set; }
        public string ListTitle { get; set; }
        public string ViewFlag { get; set; }
    }

    public class ContentEditorWebPart : WebPart
    {
        public System.Xml.XmlElement Content { get; set; }
        public string ContentLink { get; set; }
    }

    public class PageViewerWebPart : WebPart
    {
        public string ContentLink { get; set; }
    }

    public class XmlWebPart : WebPart
    {
        public string XmlLink { get; set; }
        public string XslLink { get; set; }
        public System.Xml.XmlElement Xml { get; set; }
        public System.Xml.XmlElement Xsl { get; set; }
    }

    public class ErrorWebPart : WebPart { }

    /// <summary>A web part page call that was refused.</summary>
    public class WebPartPageUserException : Exception
    {
        public WebPartPageUserException() { }
        public WebPartPageUserException(string message) : base(message) { }
        public WebPartPageUserException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class TransformableFilterValuesToParametersTransformer : WebPartTransformer
    {
        public TransformableFilterValuesToParametersTransformer() { }
        public string[] ProviderFieldNames { get; set; }
        public string[] ConsumerFieldNames { get; set; }
        /// <summary>
        /// Returns the provider's data unchanged, where SharePoint's transformer converts the
        /// provider's filter values into the parameters the consumer expects.
        /// </summary>
        public override object Transform(object providerData) { return providerData; }
    }

    public class SPRowToParametersTransformer : WebPartTransformer
    {
        public string[] ProviderFieldNames { get; set; }
        public string[] ConsumerFieldNames { get; set; }
        /// <summary>
        /// Passes the row data through unchanged, where SharePoint's transformer turns a provider's
        /// row into parameters for the consumer.
        /// </summary>
        public override object Transform(object providerData) { return providerData; }
    }

    /// <summary>A connection between two web parts of a page.</summary>
    public class SPWebPartConnection
    {
        public SPWebPartConnection() { ID = "c" + Guid.NewGuid().ToString("N"); }
        public string ID { get; set; }
        public AspWebPart Provider { get; internal set; }
        public AspWebPart Consumer { get; internal set; }
        public string ProviderID { get; set; }
        public string ConsumerID { get; set; }
        public string ProviderConnectionPointID { get; set; }
        public string ConsumerConnectionPointID { get; set; }
        public ProviderConnectionPoint ProviderConnectionPoint { get; internal set; }
        public ConsumerConnectionPoint ConsumerConnectionPoint { get; internal set; }
        // Kept as object so that the class loads where the runtime (Mono) has no WebPartTransformer.
        private object _transformer;
        public WebPartTransformer Transformer { get { return (WebPartTransformer)_transformer; } set { _transformer = value; } }
        /// <summary>
        /// Always true in this stub, where SharePoint reports false while the connection cannot
        /// run, for example when one of its parts is closed.
        /// </summary>
        public bool IsActive { get { return true; } }
    }

    public class SPWebPartConnectionCollection : SPStubCollection<SPWebPartConnection>
    {
        internal SPWebPartConnectionCollection(IEnumerable<SPWebPartConnection> connections) { Items.AddRange(connections); }
        public SPWebPartConnection this[string id] { get { return Items.FirstOrDefault(c => c.ID == id); } }
    }

    /// <summary>The web parts of a page, by index, storage key or id.</summary>
    public class SPLimitedWebPartCollection : SPStubCollection<AspWebPart>
    {
        internal SPLimitedWebPartCollection(IEnumerable<AspWebPart> parts) { Items.AddRange(parts); }
        public AspWebPart this[Guid storageKey] { get { return Items.FirstOrDefault(w => SPLimitedWebPartManager.KeyOf(w) == storageKey); } }
        public AspWebPart this[string storageKeyOrId] { get { Guid g; return Guid.TryParse(storageKeyOrId, out g) ? this[g] : Items.FirstOrDefault(w => w.ID == storageKeyOrId); } }
    }

    /// <summary>The web parts and connections kept with a page's file.</summary>
    internal sealed class SPFileWebParts
    {
        internal readonly List<AspWebPart> WebParts = new List<AspWebPart>();
        internal readonly List<SPWebPartConnection> Connections = new List<SPWebPartConnection>();
    }

    /// <summary>Manages the web parts of one page (its file): add, move, delete, connect, save.</summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPFile _file;
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AspWebPart, Placement> _placement = new System.Runtime.CompilerServices.ConditionalWeakTable<AspWebPart, Placement>();

        private sealed class Placement
        {
            internal Guid StorageKey = Guid.NewGuid();
            internal string ZoneId;
            internal int ZoneIndex;
        }

        internal SPLimitedWebPartManager(SPFile file, PersonalizationScope scope)
        {
            _file = file; Scope = scope;
            if (!file.Exists) throw new System.IO.FileNotFoundException("The file " + file.ServerRelativeUrl + " does not exist.");
        }

        private SPFileWebParts Store { get { return (SPFileWebParts)(_file.WebPartStore ?? (_file.WebPartStore = new SPFileWebParts())); } }

        public PersonalizationScope Scope { get; private set; }
        public SPWeb Web { get { return _file.ParentWeb; } }

        private static Placement PlaceOf(AspWebPart wp) { return _placement.GetValue(wp, w => new Placement { StorageKey = w is WebPart ? ((WebPart)w).StorageKey : Guid.NewGuid() }); }

        internal static Guid KeyOf(AspWebPart wp) { WebPart sp = wp as WebPart; return sp != null ? sp.StorageKey : PlaceOf(wp).StorageKey; }

        public SPLimitedWebPartCollection WebParts
        {
            get { return new SPLimitedWebPartCollection(Store.WebParts.OrderBy(w => GetZoneID(w)).ThenBy(w => PlaceOf(w).ZoneIndex)); }
        }

        public SPWebPartConnectionCollection SPWebPartConnections { get { return new SPWebPartConnectionCollection(Store.Connections); } }


        public string GetZoneID(AspWebPart webPart) { WebPart sp = webPart as WebPart; return (sp != null ? sp.ZoneID : null) ?? PlaceOf(webPart).ZoneId ?? ""; }

        /// <summary>Adds the web part to the page in the zone at the index.</summary>
        public void AddWebPart(AspWebPart webPart, string zoneId, int zoneIndex)
        {
            if (webPart == null) throw new ArgumentNullException("webPart");
            if (string.IsNullOrEmpty(webPart.ID)) webPart.ID = "g_" + KeyOf(webPart).ToString().Replace('-', '_');
            Placement p = PlaceOf(webPart);
            p.ZoneId = zoneId; p.ZoneIndex = zoneIndex;
            WebPart sp = webPart as WebPart;
            if (sp != null) { sp.ZoneID = zoneId; sp.PartOrder = zoneIndex; }
            if (!Store.WebParts.Contains(webPart)) Store.WebParts.Add(webPart);
            SPFarmStore.Changed();
        }

        public void MoveWebPart(AspWebPart webPart, string zoneId, int zoneIndex)
        {
            Placement p = PlaceOf(webPart);
            p.ZoneId = zoneId; p.ZoneIndex = zoneIndex;
            WebPart sp = webPart as WebPart;
            if (sp != null) { sp.ZoneID = zoneId; sp.PartOrder = zoneIndex; }
            SPFarmStore.Changed();
        }

        /// <summary>Keeps the web part's properties as they are now.</summary>
        public void SaveChanges(AspWebPart webPart)
        {
            if (!Store.WebParts.Contains(webPart)) throw new WebPartPageUserException("The web part is not on this page.");
            SPFarmStore.Changed();
        }

        public void DeleteWebPart(AspWebPart webPart)
        {
            Store.WebParts.Remove(webPart);
            Store.Connections.RemoveAll(c => c.Provider == webPart || c.Consumer == webPart);
            SPFarmStore.Changed();
        }

        /// <summary>
        /// Only SharePoint web parts change here, and only their IsVisible is set, without telling
        /// the store; a plain ASP.NET web part stays as it is, while SharePoint closes any web part
        /// on the page and keeps it closed.
        /// </summary>
        public void CloseWebPart(AspWebPart webPart) { WebPart sp = webPart as WebPart; if (sp != null) sp.IsVisible = false; }
        public void OpenWebPart(AspWebPart webPart) { WebPart sp = webPart as WebPart; if (sp != null) sp.IsVisible = true; }

        /// <summary>The provider connection points that the web part's [ConnectionProvider] methods declare.</summary>
        public ProviderConnectionPointCollection GetProviderConnectionPoints(AspWebPart webPart)
        {
            List<ProviderConnectionPoint> points = new List<ProviderConnectionPoint>();
            foreach (MethodInfo m in webPart.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                foreach (ConnectionProviderAttribute a in m.GetCustomAttributes(typeof(ConnectionProviderAttribute), true))
                    points.Add(new ProviderConnectionPoint(m, m.ReturnType, webPart.GetType(), a.DisplayName, a.ID ?? "default", a.AllowsMultipleConnections));
            return new ProviderConnectionPointCollection(points);
        }

        /// <summary>The consumer connection points that the web part's [ConnectionConsumer] methods declare.</summary>
        public ConsumerConnectionPointCollection GetConsumerConnectionPoints(AspWebPart webPart)
        {
            List<ConsumerConnectionPoint> points = new List<ConsumerConnectionPoint>();
            foreach (MethodInfo m in webPart.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                foreach (ConnectionConsumerAttribute a in m.GetCustomAttributes(typeof(ConnectionConsumerAttribute), true))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    points.Add(new ConsumerConnectionPoint(m, ps.Length > 0 ? ps[0].ParameterType : typeof(object), webPart.GetType(), a.DisplayName, a.ID ?? "default", a.AllowsMultipleConnections));
                }
            return new ConsumerConnectionPointCollection(points);
        }

        public SPWebPartConnection SPConnectWebParts(AspWebPart provider, ProviderConnectionPoint providerConnectionPoint, AspWebPart consumer, ConsumerConnectionPoint consumerConnectionPoint)
        {
            return SPConnectWebParts(provider, providerConnectionPoint, consumer, consumerConnectionPoint, null);
        }

        /// <summary>Connects two web parts of the page.</summary>
        public SPWebPartConnection SPConnectWebParts(AspWebPart provider, ProviderConnectionPoint providerConnectionPoint, AspWebPart consumer, ConsumerConnectionPoint consumerConnectionPoint, WebPartTransformer transformer)
        {
            if (!Store.WebParts.Contains(provider) || !Store.WebParts.Contains(consumer)) throw new WebPartPageUserException("Both web parts must be on this page.");
            SPWebPartConnection c = new SPWebPartConnection
            {
                Provider = provider, Consumer = consumer, ProviderID = provider.ID, ConsumerID = consumer.ID,
                ProviderConnectionPoint = providerConnectionPoint, ConsumerConnectionPoint = consumerConnectionPoint,
                ProviderConnectionPointID = providerConnectionPoint == null ? null : providerConnectionPoint.ID,
                ConsumerConnectionPointID = consumerConnectionPoint == null ? null : consumerConnectionPoint.ID,
                Transformer = transformer
            };
            Store.Connections.Add(c);
            return c;
        }

        public void SPDisconnectWebParts(SPWebPartConnection connection) { Store.Connections.Remove(connection); }

        /// <summary>
        /// Releases nothing in this stub, where SharePoint's manager must be disposed to free the
        /// resources it holds.
        /// </summary>
        public void Dispose() { }

        private static bool Simple(Type t) { return t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(Guid) || t == typeof(DateTime); }

        /// <summary>
        /// Only public read-write properties of simple types (string, primitives, enums, Guid,
        /// DateTime) are kept, and of those declared by ASP.NET's own web part classes only Title.
        /// ContentEditorWebPart's Content, an XmlElement, is therefore lost on save, where
        /// SharePoint keeps all of a part's personalizable properties.
        /// </summary>
        private static IEnumerable<PropertyInfo> Kept(AspWebPart part)
        {
            return part.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && Simple(p.PropertyType)
                    && (p.Name == "Title" || p.DeclaringType.Assembly != typeof(AspWebPart).Assembly));
        }

        /// <summary>The page's web parts (type, zone, simple properties) as the farm store keeps them, or null.</summary>
        internal static System.Xml.Linq.XElement Save(SPFile file)
        {
            SPFileWebParts store = file.WebPartStore as SPFileWebParts;
            if (store == null || store.WebParts.Count == 0) return null;
            return new System.Xml.Linq.XElement("WebParts", store.WebParts.Select(w => new System.Xml.Linq.XElement("WebPart",
                new System.Xml.Linq.XAttribute("Type", w.GetType().AssemblyQualifiedName), new System.Xml.Linq.XAttribute("ID", w.ID ?? ""),
                new System.Xml.Linq.XAttribute("Key", KeyOf(w)), new System.Xml.Linq.XAttribute("Zone", PlaceOf(w).ZoneId ?? ""), new System.Xml.Linq.XAttribute("Index", PlaceOf(w).ZoneIndex),
                Kept(w).Select(p => { object v = p.GetValue(w, null); return v == null ? null : new System.Xml.Linq.XElement("P", new System.Xml.Linq.XAttribute("k", p.Name), Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); }))));
        }

        /// <summary>Puts back a page's saved web parts.</summary>
        internal static void Load(SPFile file, System.Xml.Linq.XElement parts)
        {
            SPLimitedWebPartManager manager = new SPLimitedWebPartManager(file, PersonalizationScope.Shared);
            foreach (System.Xml.Linq.XElement e in parts.Elements("WebPart"))
            {
                // A saved type that no longer resolves, or is not a web part, is skipped silently,
                // where SharePoint shows an error web part in its place.
                Type type = Type.GetType((string)e.Attribute("Type"), false);
                AspWebPart part = type == null ? null : Activator.CreateInstance(type) as AspWebPart;
                if (part == null) continue;
                foreach (System.Xml.Linq.XElement p in e.Elements("P"))
                {
                    PropertyInfo pi = Kept(part).FirstOrDefault(x => x.Name == (string)p.Attribute("k"));
                    if (pi == null) continue;
                    Type t = pi.PropertyType;
                    object v = t == typeof(string) ? p.Value : t.IsEnum ? Enum.Parse(t, p.Value) : t == typeof(Guid) ? (object)new Guid(p.Value)
                        : Convert.ChangeType(p.Value, t, System.Globalization.CultureInfo.InvariantCulture);
                    pi.SetValue(part, v, null);
                }
                part.ID = (string)e.Attribute("ID");
                WebPart sp = part as WebPart;
                if (sp != null) sp.StorageKey = new Guid((string)e.Attribute("Key"));
                else PlaceOf(part).StorageKey = new Guid((string)e.Attribute("Key"));
                manager.AddWebPart(part, (string)e.Attribute("Zone"), int.Parse((string)e.Attribute("Index"), System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>The web part manager of a page being rendered.</summary>
    public class SPWebPartManager : WebPartManager
    {
    }

    public class SPWebPartCollection : SPStubCollection<WebPart>
    {
        public WebPart this[Guid storageKey] { get { return Items.FirstOrDefault(w => w.StorageKey == storageKey); } }
    }

    public class WebPartPage : System.Web.UI.Page { }

}
