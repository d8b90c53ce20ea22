/*
 * Groups numeric event IDs for the SOM layer into nested enums by the kind of object they concern:
 * features, lists, list items, look and feel, sites, views, webs, web files and workflows. Every
 * member has an explicit value, so renumbering one changes the integer it converts to.
 */
namespace Brabefen.EntityOperations.SOM
{
    // Class to store SOM Event IDs
    internal class EventIds
    {
        /// <summary>
        /// Holds a single ID, 4400, for feature updates.
        /// </summary>
        public enum FeatureUpdateEvents
        {
            FeatureUpdate = 4400
        }

        /// <summary>
        /// List IDs use the 100s, and list permission IDs use the 200s.
        /// </summary>
        public enum ListEvents
        {
            ListAdd = 100,
            ListUpdate = 101,
            ListDelete = 102,
            ListClear = 103,
            /// <summary>
            /// A list form (new, edit or display form page) added to a list.
            /// </summary>
            FormAdd = 104,
            ListPermissionAdd = 200,
            ListPermissionUpdate = 201,
            ListPermissionDelete = 202,
            /// <summary>
            /// RecycleBinRestore is 3301 here and also in ListItemEvents and WebEvents, so that
            /// integer alone does not say which enum it came from.
            /// </summary>
            RecycleBinRestore = 3301,
        }

        /// <summary>
        /// List item IDs start at 0, with Invalid as -1. Later members jump to 950, 3301 and the
        /// 4100s.
        /// </summary>
        public enum ListItemEvents
        {
            Invalid = -1,
            ListItemAdd = 0,
            ListItemUpdate = 1,
            ListItemDelete = 2,
            ListItemCheckout = 3,
            ListItemCheckin = 4,
            FolderAdd = 5,
            FolderUpdate = 6,
            FolderDelete = 7,
            ListItemQueueVersionsEvent = 8,
            RecycleBinRestore = 3301,
            ListItemDeleteRule = 950,
            WorkflowInstanceCancel = 4100,
            WorkflowInstanceModify = 4101,
            ListItemWorkflowInstanceAdd = 4102,
        }

        /// <summary>
        /// Look-and-feel IDs sit in the 9010 to 9030 range, just above the 9000 to 9003 view IDs.
        /// </summary>
        public enum LookAndFeelEvents
        {
            SiteNavigationUpdate = 9010,
            SiteMasterPageUpdate = 9015,
            SiteTitleUpdate = 9016,
            SiteWelcomePageUpdate = 9017,
            SiteTreeViewUpdate = 9018,
            SiteThemeUpdate = 9019,
            SiteLogoUpdate = 9020,
            WebPartPageUpdate = 9030
        }

        public enum SiteEvents
        {
            SiteCollectionAdd = 800,
            SiteCollectionUpdate = 801,
            SiteCollectionDelete = 802,
            SiteCollectionBackup = 803,
        }

        public enum ViewEvents
        {
            ViewAdd = 9000,
            ViewDelete = 9001,
            ViewUpdate = 9002,
            ClearViews = 9003,
        }

        /// <summary>
        /// Web IDs are grouped by hundreds per kind, for example users at 300, groups at 500 and
        /// webs at 700.
        /// </summary>
        public enum WebEvents
        {
            WebUserAdd = 300,
            WebUserUpdate = 301,
            WebUserDelete = 302,
            WebPermissionLevelAdd = 400,
            WebPermissionLevelUpdate = 401,
            WebPermissionLevelDelete = 402,
            GroupAdd = 500,
            GroupUpdate = 501,
            GroupDelete = 502,
            WebPermissionAdd = 600,
            WebPermissionUpdate = 601,
            WebPermissionDelete = 602,
            WebAdd = 700,
            WebUpdate = 701,
            WebDelete = 702,
            ContentTypeAdd = 3100,
            ContentTypeUpdate = 3101,
            ContentTypeDelete = 3102,
            SiteColumnAdd = 3200,
            SiteColumnUpdate = 3201,
            SiteColumnDelete = 3202,
            RecycleBinRestore = 3301,
            WebWorkflowInstanceCancel = 4150,
            WebWorkflowModify = 4151,
            WebWorkflowInstanceAdd = 4152,
            AlertAdd = 4300,
            AlertUpdate = 4301,
            AlertDelete = 4302,
        }

        /// <summary>
        /// Web file IDs 703 to 705 continue directly after WebAdd, WebUpdate and WebDelete at 700
        /// to 702.
        /// </summary>
        public enum WebFileEvents
        {
            WebFileAdd = 703,
            WebFileUpdate = 704,
            WebFileDelete = 705
        }

        /// <summary>
        /// Workflow association IDs use 4000 to 4002, apart from the list item (4100s) and web
        /// (4150s) workflow instance IDs.
        /// </summary>
        public enum WorkflowEvents
        {
            WorkflowAssociationAdd = 4000,
            WorkflowAssociationUpdate = 4001,
            WorkflowAssociationDelete = 4002,
        }

    }
}
