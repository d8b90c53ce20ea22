namespace Brabefen.EntityOperations.SOM
{
    // The lock types below are event type ids under which the operations lock what they change, so
    // that the change is not captured and replicated back. They take values of their own, outside
    // the ranges of the replicated events (EventIds), so that none of them stands for an event.

    /// <summary>
    /// Lock types for the parts of a list's or web's content: the list, all of its items, one
    /// item and its data, a document, and a web's roles.
    /// </summary>
    public enum SOMChangeLockLevels
    {
        LockTable = 6100,
        LockTableData = 6101,
        LockItem = 6102,
        LockItemData = 6103,
        LockDocument = 6104,
        LockContainer = 6105
    }

    /// <summary>
    /// Options of the replicator's item handling.
    /// </summary>
    public class ReplicatorOptions
    {
        /// <summary>
        /// Lock types by the kind of object whose id the lock holds.
        /// </summary>
        public enum GUIDTypeEnum
        {
            sites = 6000,
            lists = 6001,
            folders = 6002,
            listitems = 6003,
            listid = 6004,
            folderids = 6005
        }
    }

    /// <summary>
    /// Lock types of the operations that clearing a list runs on its items, and the list clear
    /// event itself.
    /// </summary>
    public static class OperationType
    {
        public const int Delete = (int)EventIds.ListItemEvents.ListItemDelete;
        public const int Export = 6200;
        public const int Copy = 6201;
        public const int ClearItems = (int)EventIds.ListEvents.ListClear;
    }

    /// <summary>
    /// Lock type of a site group's own changes.
    /// </summary>
    public enum SharePointEventTypes
    {
        SiteGroup = 6300
    }

    /// <summary>
    /// Lock types of what a site group's changes touch besides the group: its users and the web
    /// that holds it.
    /// </summary>
    public enum SharePointConflictDependencies
    {
        SiteGroup = 6400,
        GroupUsers = 6401,
        GroupWeb = 6402
    }

    /// <summary>
    /// Changes of a list item as the conflict check sees them: a delete is the item delete event;
    /// attachment changes and moves have no event of their own.
    /// </summary>
    public enum ListItemChangeCode
    {
        Delete = EventIds.ListItemEvents.ListItemDelete,
        AttachmentAdd = 6500,
        AttachmentDelete = 6501,
        Move = 6502
    }
}
