namespace Lorvevex.Replicator.ReplicationMaps
{
    /// <summary>
    /// Event codes under which writing a file over an existing list item is locked, so that the
    /// changes it causes are not captured: the item update, the item's versions and the editor
    /// becoming a member of the site. (A new file is locked as an item add, code 0.)
    /// </summary>
    internal enum ItemLockType
    {
        Item = (int)SharePointEvents.ListItemEvent.Events.ListItemUpdate,
        Version = (int)SharePointEvents.ListItemEvent.Events.ListItemQueueVersionsEvent,
        MemberEditor = (int)SharePointEvents.WebUserEvent.Events.WebUserAdd
    }
}
