namespace Brabefen.EntityOperations.SOM
{
  /// <summary>
  /// Names for the replicator XML namespace and the keys of the per-operation setting groups.
  /// </summary>
  internal class Constants
  {
		/// <summary>
		/// The prefix below pairs with this namespace URI when replicator elements are written or
		/// read.
		/// </summary>
		internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";

    internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";

    internal enum WebEventSettings
    {
      MissingWebTemplateDefault,
      IncludeAssociatedGroups,
      AddMissingAssociatedGroups,
      ExcludeFeatures
    }

    internal enum SiteEventSettings
    {
      MissingWebTemplateDefault,
      IncludePortalConnection,
      ExcludeFeatures
    }

    /// <summary>
    /// Item-level settings; the event variant below repeats these names in the same order and adds
    /// one more at the end, so the shared names keep the same ordinal values.
    /// </summary>
    internal enum ListItemSettings
    {
      AddArrivalStamp,
      AddVersionStamp,
      ColumnMatching,
      RepFileContentsOnlyIfChanged,
      TreatUserErrorsAsWarnings,
      IncludePropertyBag,
      RelinkForms,
      OverwriteReplicatorKey,
      ReplicateKeysOnly,
      MaintainItemIds,
      DoNotCreateMissingParentFolders
    }

    internal enum ListItemEventSettings
    {
      AddArrivalStamp,
      AddVersionStamp,
      ColumnMatching,
      RepFileContentsOnlyIfChanged,
      TreatUserErrorsAsWarnings,
      IncludePropertyBag,
      RelinkForms,
      OverwriteReplicatorKey,
      ReplicateKeysOnly,
      MaintainItemIds,
      DoNotCreateMissingParentFolders,
      /// <summary>
      /// Present only in the event settings, after all shared names, so earlier ordinals are not
      /// shifted.
      /// </summary>
      ContinueProcessingWithoutAllFields
    }

    internal enum WebUserEventSettings
    {
      TreatUserErrorsAsWarnings
    }

    internal enum WebPartEventSettings
    {
      TreatUnSupportedAsErrors,
      ProcessUnSupportedWebParts
    }

    public enum SiteSettingsUpdateEventSettings
    {
      ValidateListURLs,
      MergeListsInNavigation,
      IncludeGroups,
      IncludeWebParts
    }

    public enum WorkflowEventSettings
    {
      RemapName
    }

    /// <summary>
    /// Event ids that the folder and item operations lock a folder or item under.
    /// </summary>
    internal static class EventId
    {
      internal const int Folders = (int)EventIds.ListItemEvents.FolderUpdate;
      internal const int ListItems = (int)EventIds.ListItemEvents.ListItemUpdate;
    }

    /// <summary>
    /// Lock types for the system properties of an item that the operations set themselves, so
    /// that writing them is not taken for a change; values of their own, outside the ranges of
    /// the replicated events.
    /// </summary>
    internal static class EntityProperty
    {
      internal const int Created = 6600;
      internal const int Modified = 6601;
      internal const int VersionID = 6602;
    }

    /// <summary>
    /// Lock type for the change that adding a file raises on its web.
    /// </summary>
    internal static class EntityEvent
    {
      internal const int NodeChanged = 6700;
    }
  }
}
