// Stands in for Microsoft.SharePoint's change log (SPChange, SPChangeItem, SPChangeFile, SPChangeList, SPChangeView, SPChangeToken, SPChangeQuery, SPChangeCollection): every change to a list, item or file of the in-memory farm is recorded and read back by GetChanges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPChangeType
    {
        Add = 1, Update = 2, Delete = 3, Rename = 4, MoveAway = 5, MoveInto = 6, Restore = 7, RoleAdd = 8, RoleDelete = 9, RoleUpdate = 10,
        AssignmentAdd = 11, AssignmentDelete = 12, MemberAdd = 13, MemberDelete = 14, SystemUpdate = 15, Navigation = 16, ScopeAdd = 17,
        ScopeDelete = 18, ListContentTypeAdd = 19, ListContentTypeDelete = 20
    }

    /// <summary>A position in the change log: a scope, an object and a time.</summary>
    public class SPChangeToken
    {
        public SPChangeToken(SPChangeCollection.CollectionScope scope, Guid scopeId, DateTime changeTime)
        {
            Scope = scope; ScopeId = scopeId; ChangeTime = changeTime;
        }

        public SPChangeToken(string strChangeToken)
        {
            string[] p = strChangeToken.Split(';');
            Scope = (SPChangeCollection.CollectionScope)int.Parse(p[1]);
            ScopeId = new Guid(p[2]);
            ChangeTime = new DateTime(long.Parse(p[3]), DateTimeKind.Utc);
        }

        public SPChangeCollection.CollectionScope Scope { get; private set; }
        public Guid ScopeId { get; private set; }
        public DateTime ChangeTime { get; private set; }
        /// <summary>
        /// The last part of the token string is always -1 in this stub, while SharePoint puts the
        /// change's sequence number there; the string constructor reads only the scope, scope id
        /// and ticks, so tokens round-trip and are matched by time alone.
        /// </summary>
        public override string ToString() { return "1;" + (int)Scope + ";" + ScopeId + ";" + ChangeTime.Ticks + ";-1"; }
    }

    /// <summary>Which changes to read.</summary>
    public class SPChangeQuery
    {
        public SPChangeQuery(bool allChangeObjectTypes, bool allChangeTypes)
        {
            Item = List = Web = Site = File = Folder = View = ContentType = Field = User = Group = Alert = SecurityPolicy = allChangeObjectTypes;
            Add = Update = Delete = Rename = Move = Restore = SystemUpdate = allChangeTypes;
            FetchLimit = 1000;
        }

        public bool Item { get; set; }
        public bool List { get; set; }
        public bool Web { get; set; }
        public bool Site { get; set; }
        public bool File { get; set; }
        public bool Folder { get; set; }
        public bool View { get; set; }
        public bool ContentType { get; set; }
        public bool Field { get; set; }
        public bool User { get; set; }
        public bool Group { get; set; }
        public bool Alert { get; set; }
        public bool SecurityPolicy { get; set; }
        public bool Add { get; set; }
        public bool Update { get; set; }
        public bool Delete { get; set; }
        public bool Rename { get; set; }
        public bool Move { get; set; }
        public bool Restore { get; set; }
        public bool SystemUpdate { get; set; }
        public long FetchLimit { get; set; }
        public SPChangeToken ChangeTokenStart { get; set; }
        public SPChangeToken ChangeTokenEnd { get; set; }
    }

    /// <summary>One recorded change.</summary>
    public abstract class SPChange
    {
        internal Guid ContentDbId;
        internal string InternalUrl { get; set; }
        public SPChangeType ChangeType { get; internal set; }
        public DateTime Time { get; internal set; }
        public Guid SiteId { get; internal set; }
        public SPChangeToken ChangeToken { get { return new SPChangeToken(SPChangeCollection.CollectionScope.ContentDB, ContentDbId, Time); } }
    }

    public class SPChangeList : SPChange
    {
        public Guid Id { get; internal set; }
        public Guid WebId { get; internal set; }
        public SPBaseType BaseType { get; internal set; }
    }

    public class SPChangeItem : SPChange
    {
        public int Id { get; internal set; }
        public Guid UniqueId { get; internal set; }
        public Guid ListId { get; internal set; }
        public Guid WebId { get; internal set; }
        public SPFileSystemObjectType ObjectType { get; internal set; }
        /// <summary>
        /// Both BeforeUrl and BeforeId give the URL and id as they were when the change was
        /// recorded, whereas SharePoint reports the values from before a rename or move.
        /// </summary>
        public string BeforeUrl { get { return InternalUrl; } }
        public int BeforeId { get { return Id; } }
    }

    public class SPChangeFile : SPChange
    {
        public Guid UniqueId { get; internal set; }
        public Guid WebId { get; internal set; }
    }

    public class SPChangeFolder : SPChange
    {
        public Guid UniqueId { get; internal set; }
        public Guid WebId { get; internal set; }
    }

    public class SPChangeView : SPChange
    {
        public Guid Id { get; internal set; }
        public Guid ListId { get; internal set; }
        public Guid WebId { get; internal set; }
    }

    public class SPChangeWeb : SPChange
    {
        public Guid Id { get; internal set; }
    }

    /// <summary>Changes read from the log.</summary>
    public class SPChangeCollection : SPStubCollection<SPChange>
    {
        public enum CollectionScope { ContentDB = 0, Site = 1, Web = 2, List = 3 }

        internal SPChangeCollection(IEnumerable<SPChange> changes) { Items.AddRange(changes); }

    }

    /// <summary>The farm's change log.</summary>
    internal static class SPChangeLog
    {
        private static readonly List<SPChange> _log = new List<SPChange>();

        private static DateTime Now()
        {
            DateTime now = DateTime.UtcNow;
            lock (_log) { if (_log.Count > 0 && _log[_log.Count - 1].Time >= now) now = _log[_log.Count - 1].Time.AddTicks(1); }
            return now;
        }

        internal static List<SPChange> All { get { lock (_log) return _log.ToList(); } }

        internal static void Clear() { lock (_log) _log.Clear(); }

        /// <summary>Puts back a change read from the farm's folder.</summary>
        internal static void Restore(SPChange change) { lock (_log) _log.Add(change); }

        private static void Add(SPChange change, SPWeb web)
        {
            if (SPFarmStore.Loading) return;
            change.Time = Now();
            change.SiteId = web.S.Site.Id;
            change.ContentDbId = web.S.Site.WebApplication.ContentDatabases.Cast<SPContentDatabase>().First().Id;
            lock (_log) _log.Add(change);
        }

        /// <summary>Records a change to an item (and to its file or folder).</summary>
        internal static void Record(SPList list, SPListItem item, SPChangeType type)
        {
            if (item.ID == 0) return;
            string url = SPUrl.Combine(list.ParentWeb.ServerRelativeUrl, item.Url);
            Add(new SPChangeItem { ChangeType = type, Id = item.ID, UniqueId = item.UniqueId, ListId = list.ID, WebId = list.ParentWeb.ID, ObjectType = item.FileSystemObjectType, InternalUrl = url }, list.ParentWeb);
            if (item.File != null)
                Add(new SPChangeFile { ChangeType = type, UniqueId = item.File.UniqueId, WebId = list.ParentWeb.ID, InternalUrl = url }, list.ParentWeb);
            if (item.Folder != null)
                Add(new SPChangeFolder { ChangeType = type, UniqueId = item.Folder.UniqueId, WebId = list.ParentWeb.ID, InternalUrl = url }, list.ParentWeb);
        }

        internal static void RecordList(SPList list, SPChangeType type)
        {
            Add(new SPChangeList { ChangeType = type, Id = list.ID, WebId = list.ParentWeb.ID, BaseType = list.BaseType, InternalUrl = list.RootFolder.ServerRelativeUrl }, list.ParentWeb);
        }

        internal static void RecordView(SPView view, SPChangeType type)
        {
            Add(new SPChangeView { ChangeType = type, Id = view.ID, ListId = view.ParentList.ID, WebId = view.ParentList.ParentWeb.ID, InternalUrl = view.ServerRelativeUrl }, view.ParentList.ParentWeb);
        }

        /// <summary>The changes within a scope that the query asks for.</summary>
        internal static SPChangeCollection Read(SPChangeQuery query, Func<SPChange, bool> inScope)
        {
            List<SPChange> all;
            lock (_log) all = _log.ToList();
            IEnumerable<SPChange> found = all.Where(inScope).Where(c => Wanted(query, c));
            if (query.ChangeTokenStart != null) found = found.Where(c => c.Time > query.ChangeTokenStart.ChangeTime.ToUniversalTime() || c.Time == query.ChangeTokenStart.ChangeTime);
            if (query.ChangeTokenEnd != null) found = found.Where(c => c.Time <= query.ChangeTokenEnd.ChangeTime.ToUniversalTime());
            if (query.FetchLimit > 0) found = found.Take((int)query.FetchLimit);
            return new SPChangeCollection(found);
        }

        private static bool Wanted(SPChangeQuery q, SPChange c)
        {
            // Only item, file, folder, list, view and web changes can match here, so the Site,
            // ContentType, Field, User, Group, Alert and SecurityPolicy flags of the query have no
            // effect in this stub, and changes of the role, assignment, member, navigation and
            // scope types are never returned.
            bool objectType = (c is SPChangeItem && q.Item) || (c is SPChangeFile && q.File) || (c is SPChangeFolder && q.Folder)
                || (c is SPChangeList && q.List) || (c is SPChangeView && q.View) || (c is SPChangeWeb && q.Web);
            bool changeType = (c.ChangeType == SPChangeType.Add && q.Add) || (c.ChangeType == SPChangeType.Update && q.Update)
                || (c.ChangeType == SPChangeType.Delete && q.Delete) || (c.ChangeType == SPChangeType.Rename && q.Rename)
                || ((c.ChangeType == SPChangeType.MoveAway || c.ChangeType == SPChangeType.MoveInto) && q.Move)
                || (c.ChangeType == SPChangeType.Restore && q.Restore) || (c.ChangeType == SPChangeType.SystemUpdate && q.SystemUpdate);
            return objectType && changeType;
        }

        internal static Guid WebOf(SPChange c)
        {
            if (c is SPChangeItem) return ((SPChangeItem)c).WebId;
            if (c is SPChangeFile) return ((SPChangeFile)c).WebId;
            if (c is SPChangeFolder) return ((SPChangeFolder)c).WebId;
            if (c is SPChangeList) return ((SPChangeList)c).WebId;
            if (c is SPChangeView) return ((SPChangeView)c).WebId;
            if (c is SPChangeWeb) return ((SPChangeWeb)c).Id;
            return Guid.Empty;
        }
    }
}
