// Stands in for Microsoft.SharePoint's base types (SPBaseCollection, SPException, the shared enums): plain in-memory versions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>Base of the stand-in's collections: an in-memory list that enumerates and counts.</summary>
    public abstract class SPBaseCollection : ICollection
    {
        internal abstract IList InnerList { get; }

        public virtual int Count { get { return InnerList.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { InnerList.CopyTo(array, index); }
        public virtual IEnumerator GetEnumerator() { return InnerList.GetEnumerator(); }
    }

    /// <summary>A collection over a list of <typeparamref name="T"/>.</summary>
    public abstract class SPStubCollection<T> : SPBaseCollection, IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        internal override IList InnerList { get { return Items; } }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return Items.ToList().GetEnumerator(); }
        public override IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
        public virtual T this[int index] { get { return Items[index]; } }
    }

    public class SPException : Exception
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
        public int ErrorCode { get; set; }
    }

    public class SPDuplicateValuesFoundException : SPException
    {
        public SPDuplicateValuesFoundException(string message) : base(message) { }
    }

    public enum SPBaseType { UnspecifiedBaseType = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum SPListTemplateType
    {
        InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103,
        Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109,
        DataSources = 110, WebTemplateCatalog = 111, UserInformation = 112, WebPartCatalog = 113, ListTemplateCatalog = 114,
        XMLForm = 115, MasterPageCatalog = 116, NoCodeWorkflows = 117, WorkflowProcess = 118, WebPageLibrary = 119,
        CustomGrid = 120, SolutionCatalog = 121, NoCodePublic = 122, ThemeCatalog = 123, DataConnectionLibrary = 130,
        WorkflowHistory = 140, GanttTasks = 150, Meetings = 200, Agenda = 201, MeetingUser = 202, Decision = 204,
        MeetingObjective = 207, TextBox = 210, ThingsToBring = 211, HomePageLibrary = 212, Posts = 301, Comments = 302,
        Categories = 303, Facility = 402, Whereabouts = 403, CallTrack = 404, Circulation = 405, Timecard = 420,
        Holidays = 421, IMEDic = 499, ExternalList = 600, IssueTracking = 1100, AdminTasks = 1200, HealthRules = 1220,
        HealthReports = 1221, DeveloperSiteDraftApps = 1230, AccessRequest = 160, TasksWithTimelineAndHierarchy = 171
    }

    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public enum SPModerationStatusType { Approved = 0, Denied = 1, Pending = 2, Draft = 3, Scheduled = 4 }

    public enum SPFileLevel : byte { Published = 1, Draft = 2, Checkout = 255 }

    public enum SPCheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public enum SPCustomizedPageStatus { None = 0, Uncustomized = 1, Customized = 2 }

    public enum SPRecycleBinItemType { File = 1, FileVersion = 2, ListItem = 3, List = 4, Folder = 5, FolderWithLists = 6, Attachment = 7, ListItemVersion = 8, CascadeParent = 9, Web = 10 }

    public enum SPFeatureScope { ScopeInvalid = -1, Farm = 0, WebApplication = 1, Site = 2, Web = 3 }

    public enum SPEventType
    {
        Add = 1, Modify = 2, Delete = 4, Discussion = 4080, All = -1, Invalid = 0
    }

    public enum SPAlertType { Item = 0, List = 1, Custom = 2 }

    public enum SPAlertFrequency { Immediate = 0, Daily = 1, Weekly = 2 }

    public enum SPAlertStatus { On = 0, Off = 1, Error = -1 }

    public enum DraftVisibilityType { Reader = 0, Author = 1, Approver = 2 }

    public enum DefaultItemOpen { PreferClient = 0, Browser = 1 }

    public enum SPViewScope { Default = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3 }

    public enum SPViewType { None = 0, Html = 1, Grid = 2048, Calendar = 524288, Recurrence = 8193, Chart = 131072, Gantt = 67108864 }

    public enum SPTemplateFileType { StandardPage = 0, WikiPage = 1, FormPage = 2 }

    public enum SPRoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 4, DeleteListItems = 8, ApproveItems = 16,
        OpenItems = 32, ViewVersions = 64, DeleteVersions = 128, CancelCheckout = 256, ManagePersonalViews = 512,
        ManageLists = 2048, ViewFormPages = 4096, Open = 65536, ViewPages = 131072, AddAndCustomizePages = 262144,
        ApplyThemeAndBorder = 524288, ApplyStyleSheets = 1048576, ViewUsageData = 2097152, CreateSSCSite = 4194304,
        ManageSubwebs = 8388608, CreateGroups = 16777216, ManagePermissions = 33554432, BrowseDirectories = 67108864,
        BrowseUserInfo = 134217728, AddDelPrivateWebParts = 268435456, UpdatePersonalWebParts = 536870912,
        ManageWeb = 1073741824, UseClientIntegration = 68719476736, UseRemoteAPIs = 137438953472,
        ManageAlerts = 274877906944, CreateAlerts = 549755813888, EditMyUserInfo = 1099511627776,
        EnumeratePermissions = 4611686018427387904, FullMask = 9223372036854775807
    }


    /// <summary>A token naming the user an <see cref="SPSite"/> is opened for.</summary>
    public sealed class SPUserToken
    {
        /// <summary>
        /// The binary token here is only the UTF-8 bytes of the login name, and the byte-array
        /// constructor reads the name back from them. The real token is an opaque serialized
        /// security token.
        /// </summary>
        internal SPUserToken(string loginName) { LoginName = loginName; BinaryToken = System.Text.Encoding.UTF8.GetBytes(loginName ?? ""); }
        public SPUserToken(byte[] token) { BinaryToken = token; LoginName = System.Text.Encoding.UTF8.GetString(token ?? new byte[0]); }
        internal string LoginName { get; private set; }
        public byte[] BinaryToken { get; private set; }
        public static SPUserToken SystemAccount { get { return new SPUserToken("SHAREPOINT\\system"); } }
    }

    /// <summary>Runs code with full rights; the stand-in has one security context, so it runs the code as it is.</summary>
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }

        /// <summary>
        /// Here this flag is only stored, and nothing in these files reads it. In SharePoint it
        /// decides whether an access-denied error is caught and sent to the access-denied page.
        /// </summary>
        public static bool CatchAccessDeniedException { get; set; } = true;
    }
}
