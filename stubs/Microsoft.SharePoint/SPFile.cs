// Stands in for Microsoft.SharePoint.SPFile, SPFolder and their collections and versions: files with binary content and versions in the folders of the in-memory webs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>A folder of a web or list.</summary>
    public class SPFolder
    {
        private string _serverRelativeUrl;
        private readonly bool _exists;

        internal SPFolder(SPWeb web, SPFolder parent, string serverRelativeUrl, string name)
        {
            ParentWeb = web;
            ParentFolder = parent;
            _serverRelativeUrl = SPUrl.ServerRelative(serverRelativeUrl);
            Name = name;
            UniqueId = Guid.NewGuid();
            Properties = new Hashtable();
            Files = new SPFileCollection(this);
            SubFolders = new SPFolderCollection(this);
            _exists = true;
            if (parent != null)
            {
                List = parent.List;
                ParentListId = parent.ParentListId;
            }
        }

        /// <summary>A folder that does not exist (what GetFolder gives for an unknown URL).</summary>
        private SPFolder(SPWeb web, string serverRelativeUrl)
        {
            ParentWeb = web;
            _serverRelativeUrl = SPUrl.ServerRelative(serverRelativeUrl);
            Name = SPUrl.Leaf(_serverRelativeUrl);
            Properties = new Hashtable();
            Files = new SPFileCollection(this);
            SubFolders = new SPFolderCollection(this);
        }

        internal SPList List { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder ParentFolder { get; private set; }
        public string Name { get; private set; }
        public Guid UniqueId { get; private set; }
        public Guid ParentListId { get; internal set; }
        public Hashtable Properties { get; private set; }
        public SPFileCollection Files { get; private set; }
        public SPFolderCollection SubFolders { get; private set; }
        public SPListItem Item { get; internal set; }
        public bool Exists { get { return _exists; } }
        public string ServerRelativeUrl { get { return _serverRelativeUrl; } }
        public string Url { get { return _serverRelativeUrl.Length <= ParentWeb.ServerRelativeUrl.Length ? "" : _serverRelativeUrl.Substring(ParentWeb.ServerRelativeUrl.TrimEnd('/').Length + 1); } }
        public string WelcomePage { get; set; }
        public int ItemCount { get { return Files.Count + SubFolders.Count; } }
        public IList<SPContentType> ContentTypeOrder { get { return List == null ? new List<SPContentType>() : (IList<SPContentType>)List.ContentTypes.Items.ToList(); } }
        public IList<SPContentType> UniqueContentTypeOrder { get; set; }

        internal void Rebase(string oldPrefix, string newPrefix)
        {
            if (SPUrl.IsUnder(_serverRelativeUrl, oldPrefix))
                _serverRelativeUrl = newPrefix + _serverRelativeUrl.Substring(oldPrefix.Length);
            foreach (SPFolder f in SubFolders.Items) f.Rebase(oldPrefix, newPrefix);
        }

        internal void Rename(string newName)
        {
            string old = _serverRelativeUrl;
            Name = newName;
            Rebase(old, SPUrl.Combine(SPUrl.Parent(old), newName));
        }

        /// <summary>
        /// The body is empty, so changes to WelcomePage, Properties or other members are kept only
        /// in memory and nothing is saved. This differs from SharePoint, where SPFolder.Update
        /// writes the folder's changed state back to the content database.
        /// </summary>
        public void Update() { }

        public void Delete()
        {
            if (ParentFolder != null) ParentFolder.SubFolders.Items.Remove(this);
            if (Item != null && List != null) List.AllItems.Remove(Item);
        }

        /// <summary>
        /// The folder is removed as Delete removes it and no recycle-bin entry is made. The
        /// returned Guid is freshly generated and matches nothing that could later be restored. In
        /// SharePoint, SPFolder.Recycle moves the folder to the recycle bin and returns the ID of
        /// that recycle-bin item.
        /// </summary>
        public Guid Recycle() { Delete(); return Guid.NewGuid(); }

        /// <summary>Moves the folder (with what it holds) to another URL of the web.</summary>
        public void MoveTo(string strNewUrl)
        {
            string target = strNewUrl.StartsWith("/") ? strNewUrl : SPUrl.Combine(ParentWeb.ServerRelativeUrl, strNewUrl);
            SPFolder newParent = ParentWeb.GetFolder(SPUrl.Parent(target));
            if (!newParent.Exists) throw new SPException("The folder " + SPUrl.Parent(target) + " does not exist.");
            ParentFolder.SubFolders.Items.Remove(this);
            newParent.SubFolders.Items.Add(this);
            string old = _serverRelativeUrl;
            ParentFolder = newParent;
            Name = SPUrl.Leaf(target);
            Rebase(old, SPUrl.ServerRelative(target));
        }

        public override string ToString() { return Url; }

        /// <summary>The folder at the URL (web-relative, server-relative or absolute), or one whose Exists is false.</summary>
        internal static SPFolder ResolveFolder(SPWeb web, string url)
        {
            string path = ToServerRelative(web, url);
            SPFolder found = web.AllFolders().FirstOrDefault(f => SPUrl.Same(f.ServerRelativeUrl, path));
            return found ?? new SPFolder(web, path);
        }

        internal static SPFile ResolveFile(SPWeb web, string url)
        {
            string path = ToServerRelative(web, url);
            SPFolder folder = ResolveFolder(web, SPUrl.Parent(path));
            SPFile file = folder.Exists ? folder.Files.Items.FirstOrDefault(f => string.Equals(f.Name, SPUrl.Leaf(path), StringComparison.OrdinalIgnoreCase)) : null;
            return file ?? Attachment(web, path) ?? SPFile.Missing(web, path);
        }

        /// <summary>An item's attachment at its URL (list root/Attachments/item id/name), or null.</summary>
        private static SPFile Attachment(SPWeb web, string path)
        {
            foreach (SPList list in web.Lists.Items)
            {
                string prefix = list.RootFolder.ServerRelativeUrl + "/Attachments/";
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string[] parts = path.Substring(prefix.Length).Split('/');
                int id;
                if (parts.Length != 2 || !int.TryParse(parts[0], out id)) return null;
                SPListItem item = list.AllItems.FirstOrDefault(i => i.ID == id);
                byte[] content = item == null ? null : item.Attachments.Open(parts[1]);
                if (content == null) return null;
                SPFile file = new SPFile(new SPFolder(web, null, SPUrl.Parent(path), parts[0]), parts[1]);
                file.Content = content;
                return file;
            }
            return null;
        }

        internal static string ToServerRelative(SPWeb web, string url)
        {
            if (string.IsNullOrEmpty(url)) return web.ServerRelativeUrl;
            if (url.Contains("://") || url.StartsWith("/")) return SPUrl.ServerRelative(url);
            return SPUrl.ServerRelative(SPUrl.Combine(web.ServerRelativeUrl, url));
        }
    }

    /// <summary>The sub folders of a folder.</summary>
    public class SPFolderCollection : SPStubCollection<SPFolder>
    {
        private readonly SPFolder _folder;
        internal SPFolderCollection(SPFolder folder) { _folder = folder; }

        public SPFolder Folder { get { return _folder; } }

        public SPFolder this[string urlOfFolder]
        {
            get
            {
                SPFolder f = Items.FirstOrDefault(x => string.Equals(x.Name, urlOfFolder, StringComparison.OrdinalIgnoreCase) || SPUrl.Same(x.ServerRelativeUrl, urlOfFolder));
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return f;
            }
        }

        internal SPFolder Ensure(string name)
        {
            return Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? AddPlain(name);
        }

        private SPFolder AddPlain(string name)
        {
            SPFolder f = new SPFolder(_folder.ParentWeb, _folder, SPUrl.Combine(_folder.ServerRelativeUrl, name), name);
            Items.Add(f);
            return f;
        }

        /// <summary>Adds a folder (by name, or URL whose parent must exist); in a list it gets a folder item.</summary>
        public SPFolder Add(string strUrl)
        {
            string path = SPFolder.ToServerRelative(_folder.ParentWeb, strUrl.Contains("/") ? strUrl : SPUrl.Combine(_folder.ServerRelativeUrl, strUrl));
            SPFolder parent = SPUrl.Same(SPUrl.Parent(path), _folder.ServerRelativeUrl) ? _folder : SPFolder.ResolveFolder(_folder.ParentWeb, SPUrl.Parent(path));
            if (!parent.Exists) throw new SPException("The folder " + SPUrl.Parent(path) + " does not exist.");
            SPFolder existing = parent.SubFolders.Items.FirstOrDefault(x => string.Equals(x.Name, SPUrl.Leaf(path), StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            SPFolder f = parent.SubFolders.AddPlain(SPUrl.Leaf(path));
            if (parent.List != null)
            {
                SPListItem item = new SPListItem(parent.List, parent, SPFileSystemObjectType.Folder);
                item.Folder = f;
                item.Values["Title"] = f.Name;
                f.Item = item;
                item.Save(true, false);
            }
            return f;
        }

        public void Delete(string strUrl) { this[strUrl].Delete(); }
    }

    /// <summary>A file: binary content, check-out state, versions, its item in a library.</summary>
    public class SPFile
    {
        public enum SPCheckOutStatus { None = 0, Offline = 1, Online = 2, ShortTerm = 3, LongTerm = 4, LongTermOffline = 5 }

        internal byte[] Content = new byte[0];
        internal readonly List<SPFileVersion> VersionList = new List<SPFileVersion>();
        private readonly bool _exists;
        private string _name;

        internal SPFile(SPFolder folder, string name)
        {
            InFolder = folder; _name = name; _exists = true;
            UniqueId = Guid.NewGuid();
            Properties = new Hashtable();
            TimeCreated = DateTime.UtcNow; TimeLastModified = TimeCreated;
        }

        private SPFile(SPWeb web, string serverRelativeUrl)
        {
            InFolder = new SPFolderStub(web, SPUrl.Parent(serverRelativeUrl)).Folder;
            _name = SPUrl.Leaf(serverRelativeUrl);
            Properties = new Hashtable();
        }

        private sealed class SPFolderStub
        {
            internal SPFolderStub(SPWeb web, string url) { Folder = SPFolder.ResolveFolder(web, url); }
            internal SPFolder Folder;
        }

        /// <summary>Gives a loaded file its saved state.</summary>
        internal void Restore(Guid uniqueId, byte[] content, int uiVersion, SPFileLevel level, string comment, DateTime created, DateTime modified, SPCustomizedPageStatus customized)
        {
            UniqueId = uniqueId; Content = content; UIVersion = uiVersion; Level = level; CheckInComment = comment;
            TimeCreated = created; TimeLastModified = modified; CustomizedPageStatus = customized;
            VersionList.Clear();
        }

        internal static SPFile Missing(SPWeb web, string serverRelativeUrl) { return new SPFile(web, serverRelativeUrl); }

        internal SPFolder InFolder { get; private set; }
        /// <summary>The page's web parts and connections (typed as object so that a file loads where the runtime lacks the web part connection types).</summary>
        internal object WebPartStore { get; set; }
        internal SPWeb Web { get { return InFolder.ParentWeb; } }

        public bool Exists { get { return _exists; } }
        public string Name { get { return _name; } }
        public string Title { get { return Item == null ? _name : Item.Title; } }
        public Guid UniqueId { get; private set; }
        public SPFolder ParentFolder { get { return InFolder; } }
        public SPListItem Item { get; internal set; }
        public SPWeb ParentWeb { get { return Web; } }
        public string ServerRelativeUrl { get { return SPUrl.Combine(InFolder.ServerRelativeUrl, _name); } }
        public string Url { get { return SPUrl.Combine(InFolder.Url, _name).TrimStart('/'); } }
        public Hashtable Properties { get; private set; }
        public long Length { get { return Content.LongLength; } }
        public string CharSetName { get { return "utf-8"; } }
        public DateTime TimeCreated { get; internal set; }
        public DateTime TimeLastModified { get; internal set; }
        public SPUser Author { get; internal set; }
        public SPUser ModifiedBy { get; internal set; }
        public SPUser CheckedOutBy { get; internal set; }
        public SPUser CheckedOutByUser { get { return CheckedOutBy; } }
        public DateTime CheckedOutDate { get; internal set; }
        public SPCheckOutStatus CheckOutStatus { get; internal set; }
        public string CheckInComment { get; private set; }
        public SPFileLevel Level { get; internal set; } = SPFileLevel.Published;
        public int UIVersion { get; internal set; } = 512;
        public string UIVersionLabel { get { return (UIVersion / 512) + "." + (UIVersion % 512); } }
        public int MajorVersion { get { return UIVersion / 512; } }
        public int MinorVersion { get { return UIVersion % 512; } }
        public SPCustomizedPageStatus CustomizedPageStatus { get; internal set; } = SPCustomizedPageStatus.None;
        public SPFileVersionCollection Versions { get { return new SPFileVersionCollection(this, VersionList); } }
        internal DateTime ScheduledStart { get; private set; }
        internal DateTime ScheduledEnd { get; private set; }

        /// <summary>Sets when the published file starts (or stops) to be shown.</summary>
        public void ScheduleStart(DateTime startDate) { ScheduledStart = startDate; if (Item != null && startDate > DateTime.Now) Item.ModerationInformation.Status = SPModerationStatusType.Scheduled; }
        public void ScheduleStart(DateTime startDate, bool approve, string approvalComment) { ScheduleStart(startDate); if (approve) Approve(approvalComment); }
        public void ScheduleEnd(DateTime endDate) { ScheduledEnd = endDate; }
        /// <summary>The lengths of the users' personal versions of the file; the stand-in keeps none.</summary>
        public IDictionary<string, long> LengthByUser { get { return new Dictionary<string, long>(); } }

        private SPList List { get { return InFolder.List; } }

        public byte[] OpenBinary() { return (byte[])Content.Clone(); }
        /// <summary>
        /// The options argument is ignored, so SkipVirusScan or Unprotected change nothing and the
        /// same copy of Content comes back as from OpenBinary(). SharePoint applies these options
        /// when it opens the file.
        /// </summary>
        public byte[] OpenBinary(SPOpenBinaryOptions options) { return OpenBinary(); }
        public Stream OpenBinaryStream() { return new MemoryStream(OpenBinary(), false); }
        public Stream OpenBinaryStream(SPOpenBinaryOptions options) { return OpenBinaryStream(); }
        public string GetFileContentsAsString() { return Encoding.UTF8.GetString(Content); }
        public string GetFileContentsAsString(string fileExtension) { return GetFileContentsAsString(); }

        /// <summary>Replaces the content; with versioning on, the old content becomes a version.</summary>
        public void SaveBinary(byte[] file) { SaveBinary(file, true); }
        /// <summary>
        /// checkRequiredFields is ignored, so the content is saved even when the item has required
        /// fields left empty. SharePoint validates required fields when this argument is true.
        /// Whether a version is kept depends only on whether the file's list has EnableVersioning
        /// turned on.
        /// </summary>
        public void SaveBinary(byte[] file, bool checkRequiredFields) { SetContent(file, List != null && List.EnableVersioning); }
        public void SaveBinary(Stream file) { SaveBinary(ReadAll(file)); }
        public void SaveBinary(Stream file, bool checkRequiredFields) { SaveBinary(ReadAll(file)); }

        internal static byte[] ReadAll(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        internal void SetContent(byte[] data, bool keepVersion)
        {
            if (keepVersion && _exists && Content.Length + VersionList.Count > 0)
                KeepVersion();
            Content = data ?? new byte[0];
            TimeLastModified = DateTime.UtcNow;
            ModifiedBy = Web.CurrentUser;
            if (CustomizedPageStatus == SPCustomizedPageStatus.Uncustomized) CustomizedPageStatus = SPCustomizedPageStatus.Customized;
            if (Item != null && Item.ID != 0) Item.Save(true, false);
            else SPFarmStore.Changed();
        }

        /// <summary>Keeps the current content as a version and moves on to the next version number.</summary>
        internal void KeepVersion()
        {
            VersionList.Add(new SPFileVersion(this, UIVersion, Content, CheckInComment, TimeLastModified, ModifiedBy));
            NextVersion(List != null && List.EnableMinorVersions);
        }

        private void NextVersion(bool minor)
        {
            if (minor) { UIVersion++; Level = SPFileLevel.Draft; }
            else { UIVersion = (UIVersion / 512 + 1) * 512; Level = SPFileLevel.Published; }
        }

        public void CheckOut() { CheckOut(SPCheckOutStatus.ShortTerm); }
        /// <summary>
        /// Both checkOutToLocal and lastModified are ignored, so this always makes a short-term
        /// server check-out. SharePoint compares lastModified with the file's modified time and
        /// fails when they differ. It can also check the file out to the local drafts folder.
        /// </summary>
        public void CheckOut(bool checkOutToLocal, string lastModified) { CheckOut(); }
        private void CheckOut(SPCheckOutStatus status)
        {
            if (CheckOutStatus != SPCheckOutStatus.None && CheckedOutBy != null && CheckedOutBy.ID != Web.CurrentUser.ID)
                throw new SPException("The file \"" + Url + "\" is checked out for editing by " + CheckedOutBy.LoginName + ".");
            CheckOutStatus = status == SPCheckOutStatus.None ? SPCheckOutStatus.ShortTerm : status;
            CheckedOutBy = Web.CurrentUser;
            CheckedOutDate = DateTime.UtcNow;
            Level = SPFileLevel.Checkout;
        }

        public void CheckIn(string comment) { CheckIn(comment, List != null && List.EnableMinorVersions ? SPCheckinType.MinorCheckIn : SPCheckinType.MajorCheckIn); }

        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            if (CheckOutStatus == SPCheckOutStatus.None) throw new SPException("The file \"" + Url + "\" is not checked out.");
            CheckInComment = comment;
            CheckOutStatus = SPCheckOutStatus.None;
            CheckedOutBy = null;
            if (checkinType == SPCheckinType.MajorCheckIn) { if (UIVersion % 512 != 0) UIVersion = (UIVersion / 512 + 1) * 512; Level = SPFileLevel.Published; }
            else if (checkinType == SPCheckinType.MinorCheckIn) { Level = SPFileLevel.Draft; }
            else Level = UIVersion % 512 == 0 ? SPFileLevel.Published : SPFileLevel.Draft;
            if (Item != null && Item.ID != 0) Item.Save(true, false);
        }

        public void UndoCheckOut() { CheckOutStatus = SPCheckOutStatus.None; CheckedOutBy = null; Level = UIVersion % 512 == 0 ? SPFileLevel.Published : SPFileLevel.Draft; }

        public void Publish(string comment)
        {
            CheckInComment = comment;
            if (UIVersion % 512 != 0) UIVersion = (UIVersion / 512 + 1) * 512;
            Level = SPFileLevel.Published;
            if (Item != null && List != null && List.EnableModeration) Item.ModerationInformation.Status = SPModerationStatusType.Pending;
        }


        public void Approve(string comment) { SetModeration(SPModerationStatusType.Approved, comment); }
        public void Deny(string comment) { SetModeration(SPModerationStatusType.Denied, comment); }

        private void SetModeration(SPModerationStatusType status, string comment)
        {
            if (Item == null) return;
            Item.ModerationInformation.Status = status;
            Item.ModerationInformation.Comment = comment;
        }

        /// <summary>
        /// Only CustomizedPageStatus changes, and Content keeps the customized bytes. In
        /// SharePoint, RevertContentStream throws away the page's customized content and serves the
        /// site-definition version again.
        /// </summary>
        public void RevertContentStream() { CustomizedPageStatus = SPCustomizedPageStatus.Uncustomized; }

        /// <summary>Moves (renames) the file to another URL of the web.</summary>
        public void MoveTo(string newUrl) { MoveTo(newUrl, false); }
        public void MoveTo(string newUrl, bool bOverWrite)
        {
            string target = SPFolder.ToServerRelative(Web, newUrl);
            SPFolder to = SPFolder.ResolveFolder(Web, SPUrl.Parent(target));
            if (!to.Exists) throw new SPException("The folder " + SPUrl.Parent(target) + " does not exist.");
            SPFile existing = to.Files.Items.FirstOrDefault(f => string.Equals(f.Name, SPUrl.Leaf(target), StringComparison.OrdinalIgnoreCase));
            if (existing != null && existing != this)
            {
                if (!bOverWrite) throw new SPException("A file with the name " + target + " already exists.");
                existing.Delete();
            }
            InFolder.Files.Items.Remove(this);
            to.Files.Items.Add(this);
            InFolder = to;
            _name = SPUrl.Leaf(target);
        }

        /// <summary>
        /// Of all the SPMoveOperations flags, only Overwrite is read. AllowBrokenThickets and
        /// BypassApprovePermission have no effect here, unlike SharePoint, where they change how
        /// the move is checked and carried out.
        /// </summary>
        public void MoveTo(string newUrl, SPMoveOperations flags) { MoveTo(newUrl, (flags & SPMoveOperations.Overwrite) != 0); }

        public void CopyTo(string strNewUrl) { CopyTo(strNewUrl, false); }
        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            SPFolder to = SPFolder.ResolveFolder(Web, SPUrl.Parent(SPFolder.ToServerRelative(Web, strNewUrl)));
            to.Files.Add(SPUrl.Leaf(strNewUrl), Content, bOverWrite);
        }

        internal void Rename(string newName)
        {
            _name = newName;
        }

        public void Update() { if (Item != null && Item.ID != 0) Item.Save(true, false); else SPFarmStore.Changed(); }

        public void Delete()
        {
            InFolder.Files.Items.Remove(this);
            if (Item != null && List != null) List.AllItems.Remove(Item);
            if (List != null && Item != null) SPChangeLog.Record(List, Item, SPChangeType.Delete);
            SPFarmStore.Changed();
        }

        public Guid Recycle()
        {
            Delete();
            return Web.RecycleBin.Recycled(this, SPRecycleBinItemType.File, Name, InFolder.ServerRelativeUrl, () =>
            {
                InFolder.Files.Items.Add(this);
                if (Item != null && List != null) List.AllItems.Add(Item);
            });
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(this, scope);
        }

        public override string ToString() { return Url; }
    }

    [Flags]
    public enum SPMoveOperations { None = 0, Overwrite = 1, AllowBrokenThickets = 2, BypassApprovePermission = 4 }

    [Flags]
    public enum SPOpenBinaryOptions { None = 0, SkipVirusScan = 1, Unprotected = 2 }

    /// <summary>The files of a folder.</summary>
    public class SPFileCollection : SPStubCollection<SPFile>
    {
        private readonly SPFolder _folder;
        internal SPFileCollection(SPFolder folder) { _folder = folder; }

        public SPFolder Folder { get { return _folder; } }

        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile f = Items.FirstOrDefault(x => string.Equals(x.Name, urlOfFile, StringComparison.OrdinalIgnoreCase) || SPUrl.Same(x.ServerRelativeUrl, urlOfFile) || string.Equals(x.Url, urlOfFile, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return f;
            }
        }

        public SPFile Add(string urlOfFile, byte[] file) { return Add(urlOfFile, file, false); }
        /// <summary>
        /// checkInComment and checkRequiredFields are both ignored. The file is added exactly as by
        /// Add(urlOfFile, file, overwrite), with no check-in comment recorded and no required-field
        /// validation. SharePoint stores the comment with the new file and validates required
        /// fields when asked to.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite, string checkInComment, bool checkRequiredFields) { SPFile f = Add(urlOfFile, file, overwrite); return f; }

        /// <summary>Adds an empty page of the template type.</summary>
        public SPFile Add(string urlOfFile, SPTemplateFileType templateFileType)
        {
            string content = templateFileType == SPTemplateFileType.WikiPage ? "<%@ Page Inherits=\"Microsoft.SharePoint.WebPartPages.WikiEditPage\" %>" : "<%@ Page %>";
            SPFile f = Add(urlOfFile, System.Text.Encoding.UTF8.GetBytes(content), false);
            f.CustomizedPageStatus = SPCustomizedPageStatus.Uncustomized;
            return f;
        }
        public SPFile Add(string urlOfFile, Stream file) { return Add(urlOfFile, SPFile.ReadAll(file), false); }
        public SPFile Add(string urlOfFile, Stream file, bool overwrite) { return Add(urlOfFile, SPFile.ReadAll(file), overwrite); }
        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite) { SPFile f = Add(urlOfFile, file, overwrite); CopyProperties(f, properties); return f; }
        public SPFile Add(string urlOfFile, Stream file, Hashtable properties, bool overwrite) { return Add(urlOfFile, SPFile.ReadAll(file), properties, overwrite); }
        public SPFile Add(string urlOfFile, byte[] file, SPUser createdBy, SPUser modifiedBy, DateTime timeCreated, DateTime timeLastModified)
        {
            SPFile f = Add(urlOfFile, file, true);
            f.Author = createdBy; f.ModifiedBy = modifiedBy; f.TimeCreated = timeCreated; f.TimeLastModified = timeLastModified;
            if (f.Item != null) { f.Item.Values["Created"] = timeCreated; f.Item.Values["Modified"] = timeLastModified; f.Item.Values["Author"] = SPListItem.UserValue(createdBy); f.Item.Values["Editor"] = SPListItem.UserValue(modifiedBy); }
            return f;
        }

        private static void CopyProperties(SPFile f, Hashtable properties)
        {
            if (properties == null) return;
            foreach (DictionaryEntry e in properties)
            {
                f.Properties[e.Key] = e.Value;
                if (f.Item != null) f.Item.Values[e.Key.ToString()] = e.Value;
            }
        }

        /// <summary>Adds (or, when allowed, overwrites) a file; in a library the file gets an item.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            SPFolder folder = _folder;
            string name = urlOfFile;
            if (urlOfFile.Contains("/"))
            {
                string path = SPFolder.ToServerRelative(_folder.ParentWeb, urlOfFile);
                folder = SPFolder.ResolveFolder(_folder.ParentWeb, SPUrl.Parent(path));
                if (!folder.Exists) throw new SPException("The folder " + SPUrl.Parent(path) + " does not exist.");
                name = SPUrl.Leaf(path);
                if (folder != _folder) return folder.Files.Add(name, file, overwrite);
            }
            SPFile existing = Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!overwrite) throw new SPException("A file with the name " + existing.ServerRelativeUrl + " already exists.");
                existing.SetContent(file, existing.InFolder.List != null && existing.InFolder.List.EnableVersioning);
                return existing;
            }
            SPFile created = new SPFile(folder, name);
            created.Content = file ?? new byte[0];
            created.Author = folder.ParentWeb.CurrentUser;
            created.ModifiedBy = created.Author;
            Items.Add(created);
            if (folder.List != null)
            {
                SPList list = folder.List;
                if (list.EnableVersioning && list.EnableMinorVersions) { created.UIVersion = 1; created.Level = SPFileLevel.Draft; }
                if (list.ForceCheckout) { created.CheckOutStatus = SPFile.SPCheckOutStatus.ShortTerm; created.CheckedOutBy = created.Author; created.CheckedOutDate = DateTime.UtcNow; created.Level = SPFileLevel.Checkout; }
                SPListItem item = new SPListItem(list, folder, SPFileSystemObjectType.File);
                item.File = created;
                created.Item = item;
                item.Save(true, false);
            }
            else SPFarmStore.Changed();
            return created;
        }

        public void Delete(string urlOfFile) { this[urlOfFile].Delete(); }
    }

    /// <summary>A former version of a file: its content as it was.</summary>
    public class SPFileVersion
    {
        internal readonly byte[] Content;

        internal SPFileVersion(SPFile file, int id, byte[] content, string comment, DateTime created, SPUser createdBy)
        {
            File = file; ID = id; Content = content; CheckInComment = comment; Created = created; CreatedBy = createdBy;
        }

        public SPFile File { get; private set; }
        public int ID { get; private set; }
        public string VersionLabel { get { return (ID / 512) + "." + (ID % 512); } }
        public string CheckInComment { get; private set; }
        public DateTime Created { get; private set; }
        public SPUser CreatedBy { get; private set; }
        public bool IsCurrentVersion { get { return false; } }
        public int Size { get { return Content.Length; } }
        public SPFileLevel Level { get { return ID % 512 == 0 ? SPFileLevel.Published : SPFileLevel.Draft; } }
        public string Url { get { return "_vti_history/" + ID + "/" + File.Url; } }
        public byte[] OpenBinary() { return (byte[])Content.Clone(); }
        public Stream OpenBinaryStream() { return new MemoryStream(OpenBinary(), false); }
        public void Delete() { File.VersionList.Remove(this); }
    }

    /// <summary>The former versions of a file, oldest first.</summary>
    public class SPFileVersionCollection : SPStubCollection<SPFileVersion>
    {
        private readonly SPFile _file;
        internal SPFileVersionCollection(SPFile file, IEnumerable<SPFileVersion> versions) { _file = file; Items.AddRange(versions); }
        public SPFile File { get { return _file; } }
        public SPFileVersion GetVersionFromLabel(string versionLabel) { return Items.FirstOrDefault(v => v.VersionLabel == versionLabel); }
        public SPFileVersion GetVersionFromID(int versionId) { return Items.FirstOrDefault(v => v.ID == versionId); }
        public void DeleteAll() { _file.VersionList.Clear(); }
        public void Delete(int index) { _file.VersionList.Remove(Items[index]); }
        public void RestoreByID(int vid) { SPFileVersion v = GetVersionFromID(vid); if (v != null) _file.SaveBinary(v.Content); }
        public void RestoreByLabel(string label) { SPFileVersion v = GetVersionFromLabel(label); if (v != null) _file.SaveBinary(v.Content); }
    }
}
