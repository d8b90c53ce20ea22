// Stands in for Microsoft.SharePoint.SPListItem, SPListItemCollection, SPListItemVersion(Collection), SPQuery and SPAttachmentCollection: items of the in-memory lists with their field values and versions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>Base of items: values by field name.</summary>
    public abstract class SPItem
    {
        public abstract object this[string fieldName] { get; set; }
        public abstract object this[Guid fieldId] { get; set; }
        public abstract object this[int index] { get; set; }
        public abstract int ID { get; set; }
        public abstract SPFieldCollection Fields { get; }
        public abstract void Update();
        public abstract void Delete();
    }

    /// <summary>An item of a list: field values by internal name, a file or folder where the list holds one, versions.</summary>
    public class SPListItem : SPItem, ISecurableObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<SPListItemVersion> VersionList = new List<SPListItemVersion>();
        internal int PendingId;
        internal SPFolder InFolder;
        private int _id;
        private SPRoleAssignmentCollection _roleAssignments;

        internal SPListItem(SPList list, SPFolder folder, SPFileSystemObjectType type)
        {
            ParentList = list;
            InFolder = folder ?? list.RootFolder;
            FileSystemObjectType = type;
            UniqueId = Guid.NewGuid();
            Properties = new Hashtable();
            Attachments = new SPAttachmentCollection(this);
            Workflows = new SPWorkflowCollection(this);
            ModerationInformation = new SPModerationInformation { Status = list.EnableModeration ? SPModerationStatusType.Pending : SPModerationStatusType.Approved };
            SPContentType ct = list.ContentTypes.Items.FirstOrDefault(c => type == SPFileSystemObjectType.Folder ? c.Id.IsChildOf(SPBuiltInContentTypeId.Folder) : !c.Id.IsChildOf(SPBuiltInContentTypeId.Folder))
                ?? list.ContentTypes.Items.FirstOrDefault();
            if (type == SPFileSystemObjectType.Folder)
                ct = list.ContentTypes.Items.FirstOrDefault(c => c.Id.IsChildOf(SPBuiltInContentTypeId.Folder)) ?? ct;
            if (ct != null) Values["ContentTypeId"] = ct.Id;
        }

        public SPList ParentList { get; private set; }
        public SPWeb Web { get { return ParentList.ParentWeb; } }
        /// <summary>The item's id; setting it on an unsaved item gives the id it is saved under.</summary>
        public override int ID { get { return _id != 0 ? _id : PendingId; } set { if (_id == 0) PendingId = value; else _id = value; } }
        public Guid UniqueId { get; private set; }
        public SPFileSystemObjectType FileSystemObjectType { get; private set; }
        public Hashtable Properties { get; private set; }
        public SPAttachmentCollection Attachments { get; private set; }
        public SPWorkflowCollection Workflows { get; private set; }
        public SPModerationInformation ModerationInformation { get; set; }
        public SPFile File { get; internal set; }
        public SPFolder Folder { get; internal set; }
        public override SPFieldCollection Fields { get { return ParentList.Fields; } }
        public SPFileLevel Level { get { return File != null ? File.Level : SPFileLevel.Published; } }

        /// <summary>The item's name: its file's or folder's name, else its title.</summary>
        public string Name
        {
            get
            {
                if (File != null) return File.Name;
                if (Folder != null) return Folder.Name;
                object t; return Values.TryGetValue("Title", out t) ? Convert.ToString(t) : ID + "_.000";
            }
        }

        public string DisplayName { get { object t; return Values.TryGetValue("Title", out t) && t != null ? t.ToString() : Name; } }
        public string Title { get { object t; return Values.TryGetValue("Title", out t) ? Convert.ToString(t) : null; } }
        public string RecurrenceID { get { object r; return Values.TryGetValue("RecurrenceID", out r) && r != null ? Convert.ToString(r, CultureInfo.InvariantCulture) : ID.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>The item's URL relative to its web.</summary>
        public string Url
        {
            get
            {
                if (File != null) return File.Url;
                if (Folder != null) return Folder.Url;
                return SPUrl.Combine(InFolder.Url, ID + "_.000").TrimStart('/');
            }
        }

        public SPContentType ContentType
        {
            get
            {
                object id;
                if (!Values.TryGetValue("ContentTypeId", out id) || !(id is SPContentTypeId)) return null;
                return ParentList.ContentTypes[(SPContentTypeId)id] ?? ParentList.ContentTypes.Items.FirstOrDefault(c => c.Id.IsChildOf((SPContentTypeId)id));
            }
        }

        public SPListItemVersionCollection Versions { get { return new SPListItemVersionCollection(this, ((IEnumerable<SPListItemVersion>)VersionList).Reverse()); } }

        public string Xml
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("<z:row xmlns:z='#RowsetSchema'");
                foreach (KeyValuePair<string, object> kv in Values)
                    sb.Append(" ows_").Append(XmlConvert.EncodeName(kv.Key)).Append("='").Append(System.Security.SecurityElement.Escape(Convert.ToString(kv.Value, CultureInfo.InvariantCulture))).Append("'");
                return sb.Append(" ows_ID='").Append(ID).Append("' />").ToString();
            }
        }

        private SPField FindField(string name)
        {
            SPField field = ParentList.Fields.Items.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? ParentList.Fields.Items.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase))
                ?? ParentList.Fields.Items.FirstOrDefault(f => string.Equals(f.StaticName, name, StringComparison.OrdinalIgnoreCase));
            if (field == null && name != null && Computed(name, out object _)) return null;
            if (field == null && !Values.ContainsKey(name ?? ""))
                throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        /// <summary>The values SharePoint computes from the item itself.</summary>
        private bool Computed(string name, out object value)
        {
            value = null;
            switch (name.ToLowerInvariant())
            {
                case "id": value = ID; return true;
                case "uniqueid": case "guid": value = UniqueId; return true;
                case "fileref": value = SPUrl.Combine(ParentList.ParentWeb.ServerRelativeUrl, Url); return true;
                case "encodedabsurl": value = SPUrl.Combine(ParentList.ParentWeb.Url, Url); return true;
                case "fileleafref": case "linkfilename": case "linkfilenamenomenu": value = Name; return true;
                case "filedirref": value = InFolder.ServerRelativeUrl.TrimStart('/'); return true;
                case "fsobjtype": value = FileSystemObjectType == SPFileSystemObjectType.Folder ? "1" : "0"; return true;
                case "contenttype": value = ContentType == null ? null : ContentType.Name; return true;
                case "_moderationstatus": value = (int)ModerationInformation.Status; return true;
                case "_moderationcomments": value = ModerationInformation.Comment; return true;
                case "_uiversionstring": value = VersionList.Count == 0 ? "1.0" : VersionList[VersionList.Count - 1].VersionLabel; return true;
                case "_uiversion": value = VersionList.Count == 0 ? 512 : VersionList[VersionList.Count - 1].VersionId; return true;
                case "owshiddenversion": value = Math.Max(1, VersionList.Count); return true;
                case "attachments": value = Attachments.Count > 0; return true;
                case "linktitle": case "linktitlenomenu": value = Title; return true;
                case "file_x0020_size": case "file_size": value = File == null ? (object)null : File.Length; return true;
                case "_level": value = (int)Level; return true;
                case "serverurl": value = SPUrl.Combine(ParentList.ParentWeb.ServerRelativeUrl, Url); return true;
                case "_hascopydestinations": case "_copysource": return true;
                case "checkoutuser": value = File != null && File.CheckedOutBy != null ? File.CheckedOutBy.ID + ";#" + File.CheckedOutBy.Name : null; return true;
            }
            return false;
        }

        /// <summary>A value by internal name, title or static name of a field of the list.</summary>
        public override object this[string fieldName]
        {
            get
            {
                object value;
                if (Values.TryGetValue(fieldName ?? "", out value)) return value;
                SPField field = FindField(fieldName);
                if (field == null) { Computed(fieldName, out value); return value; }
                if (Values.TryGetValue(field.InternalName, out value)) return value;
                Computed(field.InternalName, out value);
                return value;
            }
            set
            {
                SPField field = ParentList.Fields.Items.FirstOrDefault(f => string.Equals(f.InternalName, fieldName, StringComparison.OrdinalIgnoreCase))
                    ?? ParentList.Fields.Items.FirstOrDefault(f => string.Equals(f.Title, fieldName, StringComparison.OrdinalIgnoreCase))
                    ?? ParentList.Fields.Items.FirstOrDefault(f => string.Equals(f.StaticName, fieldName, StringComparison.OrdinalIgnoreCase));
                string key = field == null ? fieldName : field.InternalName;
                if (string.Equals(key, "ContentTypeId", StringComparison.OrdinalIgnoreCase) && value is string)
                    value = new SPContentTypeId((string)value);
                if (string.Equals(key, "ContentType", StringComparison.OrdinalIgnoreCase) && value is string)
                {
                    SPContentType ct = ParentList.ContentTypes[(string)value];
                    if (ct != null) { Values["ContentTypeId"] = ct.Id; return; }
                }
                if (string.Equals(key, "_ModerationStatus", StringComparison.OrdinalIgnoreCase) && value != null)
                {
                    ModerationInformation.Status = (SPModerationStatusType)Convert.ToInt32(value);
                    return;
                }
                if (string.Equals(key, "FileLeafRef", StringComparison.OrdinalIgnoreCase) && value != null && _id != 0)
                {
                    if (File != null) File.Rename(value.ToString());
                    else if (Folder != null) Folder.Rename(value.ToString());
                    return;
                }
                Values[key] = value;
            }
        }

        public override object this[Guid fieldId]
        {
            get { SPField f = ParentList.Fields[fieldId]; return this[f.InternalName]; }
            set { SPField f = ParentList.Fields[fieldId]; this[f.InternalName] = value; }
        }

        public override object this[int index]
        {
            get { return this[ParentList.Fields.Items[index].InternalName]; }
            set { this[ParentList.Fields.Items[index].InternalName] = value; }
        }

        /// <summary>Gives a loaded item its saved id and unique id.</summary>
        internal void Restore(int id, Guid uniqueId) { _id = id; UniqueId = uniqueId; }


        /// <summary>Saves the item; with versioning on, a new version is kept.</summary>
        public override void Update() { Save(true, true); }

        /// <summary>Saves without touching Modified/Editor or adding a version.</summary>
        public void SystemUpdate() { Save(false, false); }
        public void SystemUpdate(bool incrementListItemVersion) { Save(false, incrementListItemVersion); }
        public void UpdateOverwriteVersion() { Save(true, false); }

        internal void Save(bool touch, bool newVersion)
        {
            bool isNew = _id == 0;
            SPEventReceiverRegistry.RaiseBefore(ParentList, this, isNew ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating);
            if (isNew)
            {
                _id = PendingId != 0 ? PendingId : ParentList.NextItemId;
                ParentList.NextItemId = Math.Max(ParentList.NextItemId, _id + 1);
                ParentList.AllItems.Add(this);
                if (!Values.ContainsKey("Created")) Values["Created"] = DateTime.Now;
                if (!Values.ContainsKey("Author")) Values["Author"] = UserValue(Web.CurrentUser);
            }
            if (touch || isNew)
            {
                if (!Values.ContainsKey("Modified") || touch) Values["Modified"] = DateTime.Now;
                if (!Values.ContainsKey("Editor") || touch) Values["Editor"] = UserValue(Web.CurrentUser);
            }
            // A document's item saved as a new version makes a new version of its file (not while checked out).
            if (!isNew && newVersion && ParentList.EnableVersioning && File != null && File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                File.KeepVersion();
            if (isNew || (newVersion && ParentList.EnableVersioning) || VersionList.Count == 0
                || (File != null && VersionList[VersionList.Count - 1].VersionId != File.UIVersion))
                AddVersion();
            else if (VersionList.Count > 0)
                VersionList[VersionList.Count - 1].Snapshot(this);
            ParentList.Saved(this);
            SPChangeLog.Record(ParentList, this, isNew ? SPChangeType.Add : SPChangeType.Update);
            SPFarmStore.Changed();
            SPEventReceiverRegistry.Raise(ParentList, this, isNew ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated);
        }

        /// <summary>Keeps the item's values as a new version (a file's item takes its file's version number).</summary>
        internal void AddVersion()
        {
            if (File != null)
            {
                SPListItemVersion same = VersionList.FirstOrDefault(x => x.VersionId == File.UIVersion);
                if (same != null) { same.Snapshot(this); return; }
                SPListItemVersion fileVersion = new SPListItemVersion(this, File.UIVersion);
                fileVersion.Snapshot(this);
                VersionList.Add(fileVersion);
                return;
            }
            int major = 1, minor = 0;
            if (VersionList.Count > 0)
            {
                SPListItemVersion last = VersionList[VersionList.Count - 1];
                major = last.VersionId / 512; minor = last.VersionId % 512;
                if (ParentList.EnableMinorVersions && (File == null || File.Level != SPFileLevel.Published)) minor++;
                else { major++; minor = 0; }
            }
            else if (ParentList.EnableMinorVersions)
            {
                major = 0; minor = 1;
            }
            SPListItemVersion v = new SPListItemVersion(this, major * 512 + minor);
            v.Snapshot(this);
            VersionList.Add(v);
        }

        internal static string UserValue(SPUser user) { return user == null ? null : user.ID + ";#" + user.Name; }

        public override void Delete()
        {
            SPEventReceiverRegistry.RaiseBefore(ParentList, this, SPEventReceiverType.ItemDeleting);
            ParentList.AllItems.Remove(this);
            if (File != null) File.InFolder.Files.Items.Remove(File);
            if (Folder != null && Folder.ParentFolder != null) Folder.ParentFolder.SubFolders.Items.Remove(Folder);
            SPChangeLog.Record(ParentList, this, SPChangeType.Delete);
            SPFarmStore.Changed();
            SPEventReceiverRegistry.Raise(ParentList, this, SPEventReceiverType.ItemDeleted);
        }

        /// <summary>Moves the item to the recycle bin.</summary>
        public Guid Recycle()
        {
            Delete();
            return Web.RecycleBin.Recycled(this, FileSystemObjectType == SPFileSystemObjectType.Folder ? SPRecycleBinItemType.Folder : SPRecycleBinItemType.ListItem,
                Name, InFolder.ServerRelativeUrl, () =>
                {
                    ParentList.AllItems.Add(this);
                    if (File != null) File.InFolder.Files.Items.Add(File);
                    if (Folder != null && Folder.ParentFolder != null) Folder.ParentFolder.SubFolders.Items.Add(Folder);
                });
        }

        /// <summary>
        /// The body is empty in this stub, so the item is left as it was. SharePoint overwrites the
        /// item with the one at the source URL.
        /// </summary>
        public void CopyFrom(string sourceUrl) { }

        public bool HasUniqueRoleAssignments { get { return _roleAssignments != null; } }
        public SPRoleAssignmentCollection RoleAssignments { get { return _roleAssignments ?? ParentList.RoleAssignments; } }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (_roleAssignments != null) return;
            SPRoleAssignmentCollection inherited = ParentList.RoleAssignments;
            _roleAssignments = new SPRoleAssignmentCollection(Web);
            if (copyRoleAssignments) _roleAssignments.CopyFrom(inherited);
        }

        /// <summary>
        /// clearSubscopes is ignored in this stub. Nothing below the item is reset, as it is in
        /// SharePoint.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes) { BreakRoleInheritance(copyRoleAssignments); }
        public void ResetRoleInheritance() { _roleAssignments = null; }
        /// <summary>
        /// Both overloads grant every permission to anyone in this stub, unlike SharePoint, which
        /// checks the item's effective permissions for the user.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return true; }
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask) { return true; }

        public override string ToString() { return DisplayName; }
    }

    /// <summary>The moderation status and comment of an item.</summary>
    public class SPModerationInformation
    {
        public SPModerationStatusType Status { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Items of a list (a snapshot, or the list's own when adding).</summary>
    public class SPListItemCollection : SPStubCollection<SPListItem>
    {
        private readonly SPList _list;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items) { _list = list; Items.AddRange(items); }

        public SPList List { get { return _list; } }
        public SPListItemCollectionPosition ListItemCollectionPosition { get; internal set; }

        public SPListItem GetItemById(int id) { return _list.GetItemById(id); }

        public SPListItem this[Guid uniqueId] { get { return Items.FirstOrDefault(i => i.UniqueId == uniqueId) ?? _list.GetItemByUniqueId(uniqueId); } }

        /// <summary>A new item in the list's root folder, saved on Update.</summary>
        public SPListItem Add() { return new SPListItem(_list, _list.RootFolder, SPFileSystemObjectType.File); }

        /// <summary>A new item (or folder) in the folder the URL names, saved on Update.</summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType)
        {
            return Add(folderUrl, underlyingObjectType, null);
        }

        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            SPFolder folder = string.IsNullOrEmpty(folderUrl) ? _list.RootFolder : _list.ParentWeb.GetFolder(folderUrl);
            if (!folder.Exists) folder = _list.RootFolder;
            if (underlyingObjectType == SPFileSystemObjectType.Folder)
            {
                SPFolder created = folder.SubFolders.Add(leafName);
                return created.Item;
            }
            return new SPListItem(_list, folder, underlyingObjectType);
        }

        public void Delete(int index) { Items[index].Delete(); }

        public void DeleteItemById(int id) { _list.GetItemById(id).Delete(); }

    }

    public class SPListItemCollectionPosition
    {
        public SPListItemCollectionPosition(string pagingInfo) { PagingInfo = pagingInfo; }
        public string PagingInfo { get; private set; }
    }

    /// <summary>A version of an item: its values as they were.</summary>
    public class SPListItemVersion
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItemVersion(SPListItem item, int versionId) { ListItem = item; VersionId = versionId; Created = DateTime.Now; }

        internal void Snapshot(SPListItem item)
        {
            Values.Clear();
            foreach (KeyValuePair<string, object> kv in item.Values) Values[kv.Key] = kv.Value;
            Level = VersionId % 512 == 0 ? SPFileLevel.Published : SPFileLevel.Draft;
            CreatedBy = item.Web.CurrentUser;
        }

        public SPListItem ListItem { get; private set; }
        public int VersionId { get; private set; }
        public string VersionLabel { get { return (VersionId / 512) + "." + (VersionId % 512); } }
        public bool IsCurrentVersion { get { return ListItem.VersionList.LastOrDefault() == this; } }
        public DateTime Created { get; private set; }
        public SPUser CreatedBy { get; private set; }
        public SPFileLevel Level { get; private set; }
        public SPFieldCollection Fields { get { return ListItem.Fields; } }

        public object this[string fieldName]
        {
            get
            {
                object v;
                if (Values.TryGetValue(fieldName, out v)) return v;
                SPField f = ListItem.ParentList.Fields.Items.FirstOrDefault(x => string.Equals(x.Title, fieldName, StringComparison.OrdinalIgnoreCase));
                if (f != null && Values.TryGetValue(f.InternalName, out v)) return v;
                if (string.Equals(fieldName, "_UIVersionString", StringComparison.OrdinalIgnoreCase)) return VersionLabel;
                if (string.Equals(fieldName, "ID", StringComparison.OrdinalIgnoreCase)) return ListItem.ID;
                return null;
            }
        }

        public object this[int index] { get { return this[Fields.Items[index].InternalName]; } }

        public void Delete() { ListItem.VersionList.Remove(this); }
        /// <summary>
        /// In this stub the version is only removed from the item's history, and nothing reaches
        /// the recycle bin. SharePoint moves the version to the recycle bin instead.
        /// </summary>
        public void Recycle() { Delete(); }
        public void Restore()
        {
            foreach (KeyValuePair<string, object> kv in Values) ListItem.Values[kv.Key] = kv.Value;
            ListItem.Update();
        }
    }

    /// <summary>The versions of an item, newest first.</summary>
    public class SPListItemVersionCollection : SPStubCollection<SPListItemVersion>
    {
        private readonly SPListItem _item;
        internal SPListItemVersionCollection(SPListItem item, IEnumerable<SPListItemVersion> versions) { _item = item; Items.AddRange(versions); }

        public SPListItemVersion GetVersionFromLabel(string versionLabel) { return Items.FirstOrDefault(v => v.VersionLabel == versionLabel); }
        public SPListItemVersion GetVersionFromID(int versionId) { return Items.FirstOrDefault(v => v.VersionId == versionId); }

        /// <summary>Deletes every version but the current one.</summary>
        public void DeleteAll() { _item.VersionList.RemoveAll(v => !v.IsCurrentVersion); }
        public void RestoreByID(int id) { SPListItemVersion v = GetVersionFromID(id); if (v != null) v.Restore(); }
        public void RestoreByLabel(string label) { SPListItemVersion v = GetVersionFromLabel(label); if (v != null) v.Restore(); }
    }

    /// <summary>The attachments of an item: files in the list's Attachments/ID folder.</summary>
    public class SPAttachmentCollection : SPBaseCollection
    {
        private readonly SPListItem _item;
        internal readonly List<string> Names = new List<string>();
        internal readonly Dictionary<string, byte[]> Content = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal SPAttachmentCollection(SPListItem item) { _item = item; }
        internal override IList InnerList { get { return Names; } }

        public string this[int index] { get { return Names[index]; } }
        public string UrlPrefix { get { return SPUrl.Combine(_item.ParentList.ParentWeb.Url, SPUrl.Combine(_item.ParentList.RootFolder.Url, "Attachments/" + _item.ID)) + "/"; } }

        public void Add(string leafName, byte[] data)
        {
            if (!Names.Contains(leafName, StringComparer.OrdinalIgnoreCase)) Names.Add(leafName);
            Content[leafName] = data;
        }


        /// <summary>
        /// The attachment is removed from the item at once in this stub. In SharePoint the deletion
        /// only takes effect when the item is updated.
        /// </summary>
        public void Delete(string leafName)
        {
            Names.RemoveAll(n => string.Equals(n, leafName, StringComparison.OrdinalIgnoreCase));
            Content.Remove(leafName);
        }

        /// <summary>
        /// This is the same as Delete in this stub, since Delete already acts at once.
        /// </summary>
        public void DeleteNow(string leafName) { Delete(leafName); }
        /// <summary>
        /// In this stub the attachment is simply deleted and nothing goes to the recycle bin.
        /// SharePoint sends the attachment to the recycle bin instead.
        /// </summary>
        public void Recycle(string leafName) { Delete(leafName); }

        internal byte[] Open(string leafName) { byte[] data; return Content.TryGetValue(leafName, out data) ? data : null; }
    }
}
