/*
 * Maps an event code, sub event code, platform name and platform version to the types that replay
 * that event, and builds them on request. A static table is filled once, when the class is first
 * used, by createCache, which registers each controller, operations and mapper row under all four
 * versions of the single platform. GetEventController looks up the exact key and falls back to sub
 * event 0. It then creates the controller by reflection through createInstance, attaches a new
 * operations object when one is registered, and hands over the mapper only as a type name. The
 * table is shared by every caller and is also exposed as is.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Replicator;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Creates the controller that replays an event: by event code, sub event code, platform and
    /// platform major version it picks the controller class, the entity operations of the platform
    /// and the entity mapper that turns the event's entities into package fields and back.
    /// </summary>
    public static class EventControllerFactory
    {
        /// <summary>
        /// The only platform the controllers are written for: the SharePoint server object model.
        /// </summary>
        private const string SOM_PLATFORM_NAME = "SOM";

        /// <summary>
        /// SharePoint major versions the controllers serve; every entry is registered for each.
        /// </summary>
        private static readonly string[] PLATFORM_VERSIONS = new string[] { "12", "14", "15", "16" };

        /// <summary>
        /// The assembly searched for each controller type name; the type names carry their own
        /// namespace, which need not match this assembly name.
        /// </summary>
        private const string CONTROLLER_ASSEMBLY_NAME = "Lorvevex.Replicator";
        /// <summary>
        /// The assembly for both operations and entity types; register attaches it only when the
        /// matching type name is given, so an entry without operations carries no assembly name
        /// either.
        /// </summary>
        private const string OPERATIONS_ASSEMBLY_NAME = "Brabefen.Connections.SOM";

        /// <summary>
        /// Filled by createCache during type initialisation. Static initialisers run in declaration
        /// order, so PLATFORM_VERSIONS, declared above, is already set when createCache loops over
        /// it; moving this field above it would make that loop see null and the class fail to
        /// initialise. An exception thrown in createCache surfaces as TypeInitializationException
        /// on the first use of the class.
        /// </summary>
        private static readonly Dictionary<string, EventControllerInfo> _eventControllerCache = createCache();

        /// <summary>
        /// Controller details keyed "event-subevent-platform-version", for example "0-2-SOM-15".
        /// </summary>
        public static Dictionary<string, EventControllerInfo> EventControllerCache
        {
            // Returns the live dictionary, not a copy: an entry added, replaced or removed through
            // it changes what GetEventController finds for every later caller.
            get { return _eventControllerCache; }
        }

        /// <summary>
        /// Builds the controller for an event. A sub event code without an entry of its own falls
        /// back to the event's sub event 0; an event without any entry is an error.
        /// </summary>
        public static IReplicatorEventController GetEventController(int EventType, int SubEventType, string PlatformName, string PlatformVersion)
        {
            // Example: (0, 2, "SOM", "15") builds "0-2-SOM-15", which createCache registered, so
            // the first lookup succeeds and the second is never tried.
            EventControllerInfo info;
            // The && short-circuits, so the fallback key is tried only when the exact key misses,
            // and the exception is thrown only when both miss. Example: (2, 4, "SOM", "15") misses
            // "2-4-SOM-15" and finds "2-0-SOM-15", the list item delete controller with list item
            // operations. Keys compare case-sensitively, so "som" finds nothing, and a version
            // outside PLATFORM_VERSIONS such as "13" misses both keys. When SubEventType is
            // already 0 the second lookup repeats the first.
            if (!_eventControllerCache.TryGetValue(cacheKey(EventType, SubEventType, PlatformName, PlatformVersion), out info) &&
                !_eventControllerCache.TryGetValue(cacheKey(EventType, 0, PlatformName, PlatformVersion), out info))
            {
                // The message comes from the resource text with the four inputs as format
                // arguments; no controller is built and the cache is not changed.
                throw new ReplicatorException(ResourceText.GetString("MISSING_EVENT_CONTROLLER", EventType, SubEventType, PlatformName, PlatformVersion));
            }

            // Each call creates a new controller; nothing is pooled. The cast throws
            // InvalidCastException if the registered type does not implement
            // IReplicatorEventController, and createInstance throws if the type cannot be found or
            // has no parameterless constructor.
            IReplicatorEventController controller = (IReplicatorEventController)createInstance(info.ControllerAssemblyName, info.ControllerTypeName);
            // Entries registered with null operations, codes 900, 901, 902, 910, 911, 912, 970,
            // 980, 6000, 6010 and 7000 to 7100, skip this, so their controllers get no
            // EntityOperations from the factory.
            if (!string.IsNullOrEmpty(info.OperationsTypeName))
            {
                // Created in the operations assembly; a failure here throws after the controller
                // was already built, and that controller is dropped.
                controller.EntityOperations = (IEntityOperation)createInstance(info.OperationsAssemblyName, info.OperationsTypeName);
            }
            // Only the name is passed on; the mapper is not created or checked here, so a misspelt
            // mapper name is not caught by the factory. Entries with a null mapper, codes 910,
            // 911, 912, 970, 980, 6000 and 6010, leave the controller's own value untouched.
            if (!string.IsNullOrEmpty(info.EntityMapperTypeName))
            {
                controller.EntityMapperTypeName = info.EntityMapperTypeName;
            }
            return controller;
        }

        /// <summary>
        /// Joins the four parts with hyphens, for example (4000, 1, "SOM", "16") gives
        /// "4000-1-SOM-16". createCache and GetEventController both build keys here so that they
        /// agree; a null platform name or version formats as an empty part.
        /// </summary>
        private static string cacheKey(int EventType, int SubEventType, string PlatformName, string PlatformVersion)
        {
            return string.Format("{0}-{1}-{2}-{3}", EventType, SubEventType, PlatformName, PlatformVersion);
        }

        /// <summary>
        /// Loads a type from the named assembly (this one when none is named) and creates it with
        /// its parameterless constructor, public or not.
        /// </summary>
        private static object createInstance(string AssemblyName, string TypeName)
        {
            // A null or empty assembly name means the executing assembly; otherwise Assembly.Load
            // resolves the name and throws if it cannot be found or loaded.
            Assembly assembly = string.IsNullOrEmpty(AssemblyName) ? Assembly.GetExecutingAssembly() : Assembly.Load(AssemblyName);
            // Assembly.GetType with one argument returns null rather than throwing when the type
            // is not in the assembly; the name must be the full, namespace-qualified name in
            // matching case.
            Type type = assembly.GetType(TypeName);
            // Turns a missing type into a ReplicatorException whose text ends with the assembly
            // and type names joined by "->", so the failing registration can be identified.
            if (type == null)
                throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_CLASS") + AssemblyName + "->" + TypeName);
            // The true argument lets Activator use a non-public parameterless constructor as well;
            // a type without any parameterless constructor throws MissingMethodException.
            return Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// Registers every known event code and sub event code pair with its controller, operations
        /// and entity mapper type names; each call to register writes one entry per version in
        /// PLATFORM_VERSIONS, so each row below yields four keys.
        /// </summary>
        private static Dictionary<string, EventControllerInfo> createCache()
        {
            Dictionary<string, EventControllerInfo> cache = new Dictionary<string, EventControllerInfo>();
            // The delegate's parameters are, in order, event code, sub event code, controller type
            // name, operations type name, entity mapper type name and entity type name, the last
            // three null for none. All the names are plain strings, so two swapped arguments still
            // compile.
            Action<int, int, string, string, string, string> register = delegate(int EventId, int SubEventId, string Controller, string Operations, string EntityMapper, string Entity)
            {
                // The platform name is the same for every entry, so only the version varies among
                // the four entries one call makes.
                foreach (string version in PLATFORM_VERSIONS)
                {
                    // A new info object per version, so the four entries of one call are separate
                    // objects and changing one through EventControllerCache leaves the others as
                    // they were.
                    EventControllerInfo info = new EventControllerInfo();
                    info.EventId = EventId;
                    info.SubEventId = SubEventId;
                    info.PlatformName = SOM_PLATFORM_NAME;
                    info.PlatformVersion = version;
                    // Set on every entry, so createInstance always takes its Assembly.Load branch
                    // for controllers and never the executing-assembly branch.
                    info.ControllerAssemblyName = CONTROLLER_ASSEMBLY_NAME;
                    info.ControllerTypeName = Controller;
                    // A null operations type also leaves the assembly name null;
                    // GetEventController then skips creating operations because it checks
                    // OperationsTypeName.
                    info.OperationsAssemblyName = Operations == null ? null : OPERATIONS_ASSEMBLY_NAME;
                    info.OperationsTypeName = Operations;
                    // Only the four rows for sub event codes 2 and 3 of event codes 0 and 1 name
                    // an entity type; every other row stores null in both entity fields.
                    info.EntityAssemblyName = Entity == null ? null : OPERATIONS_ASSEMBLY_NAME;
                    info.EntityTypeName = Entity;
                    // Stored as a bare type name with no assembly; GetEventController hands it on
                    // as a string.
                    info.EntityMapperTypeName = EntityMapper;
                    // Indexer assignment rather than Add: registering the same key twice keeps the
                    // later row instead of throwing during type initialisation, so a repeated pair
                    // below would quietly replace the earlier one.
                    cache[cacheKey(EventId, SubEventId, SOM_PLATFORM_NAME, version)] = info;
                }
            };

            // List items; the sub event code names the kind of item (see ReplicatorEvent.SubEvents).
            register(0, 0, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemAddEntityMapper", null);
            // With sub event 0, codes 0 and 1 share one controller and differ only in mapper,
            // while 2 and 950 have the same delete controller, operations and mapper.
            register(1, 0, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemUpdateEntityMapper", null);
            register(2, 0, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemDeleteEntityMapper", null);
            register(950, 0, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemDeleteEntityMapper", null);
            // Sub event 1 repeats the four codes above with file operations and document library
            // mappers, keeping the same controller for each code.
            register(0, 1, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemAddEntityMapper", null);
            register(1, 1, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemUpdateEntityMapper", null);
            register(2, 1, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemDeleteEntityMapper", null);
            register(950, 1, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemDeleteEntityMapper", null);
            // Sub events 2 and 3 share folder operations and the document set mappers and differ
            // only in the entity type name they store.
            register(0, 2, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.DocumentSetAddEntityMapper", "Brabefen.Replicator.Entities.VideoSetEntity");
            register(0, 3, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.DocumentSetAddEntityMapper", "Brabefen.Replicator.Entities.DocSetEntity");
            register(1, 2, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.DocumentSetUpdateEntityMapper", "Brabefen.Replicator.Entities.VideoSetEntity");
            register(1, 3, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.DocumentSetUpdateEntityMapper", "Brabefen.Replicator.Entities.DocSetEntity");
            // Codes 0 and 1 with sub event 4 share one mapper; codes 2 and 950 have no sub event 4
            // row and fall back to sub event 0, the list item delete controller and operations.
            register(0, 4, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.PageLibraryItemOperations", "Brabefen.Replicator.EntityMappers.PageLibraryItemEntityMapper", null);
            register(1, 4, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.PageLibraryItemOperations", "Brabefen.Replicator.EntityMappers.PageLibraryItemEntityMapper", null);
            // Sub events 5 and 6 have identical rows for each of codes 0 and 1.
            register(0, 5, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.DiscussionBoardItemOperations", "Brabefen.Replicator.EntityMappers.DiscussionAddEntityMapper", null);
            register(0, 6, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.DiscussionBoardItemOperations", "Brabefen.Replicator.EntityMappers.DiscussionAddEntityMapper", null);
            register(1, 5, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.DiscussionBoardItemOperations", "Brabefen.Replicator.EntityMappers.DiscussionListItemEntityMapper", null);
            register(1, 6, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.DiscussionBoardItemOperations", "Brabefen.Replicator.EntityMappers.DiscussionListItemEntityMapper", null);
            // Sub event 7 is registered for all four of codes 0, 1, 2 and 950 with the same
            // operations throughout.
            register(0, 7, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.IssueListItemOperations", "Brabefen.Replicator.EntityMappers.IssueListItemEntityMapper", null);
            register(1, 7, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.IssueListItemOperations", "Brabefen.Replicator.EntityMappers.IssueListItemEntityMapper", null);
            register(2, 7, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.IssueListItemOperations", "Brabefen.Replicator.EntityMappers.IssueListItemDeleteEntityMapper", null);
            register(950, 7, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.IssueListItemOperations", "Brabefen.Replicator.EntityMappers.IssueListItemDeleteEntityMapper", null);
            register(0, 8, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.DataConnectionLibraryItemOperations", "Brabefen.Replicator.EntityMappers.DataConnectionLibraryItemEntityMapper", null);
            register(1, 8, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.DataConnectionLibraryItemOperations", "Brabefen.Replicator.EntityMappers.DataConnectionLibraryItemEntityMapper", null);
            // Sub event 9 has no row for code 1, so (1, 9) falls back to (1, 0), the list item
            // operations and update mapper.
            register(0, 9, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.NewsfeedAddEntityMapper", null);
            register(2, 9, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.NewsfeedDeleteEntityMapper", null);
            // Sub event 10 is registered only for code 0 and sub event 11 for codes 0 and 1, so
            // (1, 10) falls back to (1, 0), the list item operations and update mapper.
            register(0, 10, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FormLibraryItemOperations", "Brabefen.Replicator.EntityMappers.FormLibraryItemAddEntityMapper", null);
            register(1, 11, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FormLibraryItemOperations", "Brabefen.Replicator.EntityMappers.FormLibraryItemUpdateEntityMapper", null);
            register(0, 11, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FormLibraryItemOperations", "Brabefen.Replicator.EntityMappers.FormLibraryItemUpdateEntityMapper", null);
            // Sub event 12 uses the same controller, operations and mapper for codes 0 and 1.
            register(0, 12, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.WorkflowTaskEntityMapper", null);
            register(1, 12, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.WorkflowTaskEntityMapper", null);
            // Sub event 13 keeps the plain list item add and update mappers and changes only the
            // operations type.
            register(0, 13, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.NintexFormListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemAddEntityMapper", null);
            register(1, 13, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.NintexFormListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemUpdateEntityMapper", null);
            register(0, 14, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.BambooListRollupListItemOperations", "Brabefen.Replicator.EntityMappers.BambooListRollupListItemEntityMapper", null);
            register(1, 14, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.BambooListRollupListItemOperations", "Brabefen.Replicator.EntityMappers.BambooListRollupListItemEntityMapper", null);
            // Codes 3 and 4 are each registered for sub events 0, 1 and 15 with the same
            // controller, operations and mapper per code; any other sub event, such as 2, falls
            // back to sub event 0 and gets the same types.
            register(3, 0, "Brabefen.Replicator.EventControllers.FileCheckOutController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemCheckoutEntityMapper", null);
            register(3, 1, "Brabefen.Replicator.EventControllers.FileCheckOutController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemCheckoutEntityMapper", null);
            register(3, 15, "Brabefen.Replicator.EventControllers.FileCheckOutController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemCheckoutEntityMapper", null);
            register(4, 0, "Brabefen.Replicator.EventControllers.FileCheckInController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemCheckinEntityMapper", null);
            register(4, 1, "Brabefen.Replicator.EventControllers.FileCheckInController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemCheckinEntityMapper", null);
            register(4, 15, "Brabefen.Replicator.EventControllers.FileCheckInController", "Brabefen.EntityOperations.SOM.FileOperations", "Brabefen.Replicator.EntityMappers.DocLibItemCheckinEntityMapper", null);
            // Codes 5, 6 and 7 exist only for sub event 0, so every sub event code reaches these
            // rows through the fallback.
            register(5, 0, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.FolderAddEntityMapper", null);
            register(6, 0, "Brabefen.Replicator.EventControllers.ListItemController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.FolderUpdateEntityMapper", null);
            register(7, 0, "Brabefen.Replicator.EventControllers.ListItemDeleteController", "Brabefen.EntityOperations.SOM.FolderOperations", "Brabefen.Replicator.EntityMappers.FolderDeleteEntityMapper", null);
            // Code 8 has identical rows for sub events 0 and 1.
            register(8, 0, "Brabefen.Replicator.EventControllers.ListItemQueueVersionsController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemQueueVersionsEntityMapper", null);
            register(8, 1, "Brabefen.Replicator.EventControllers.ListItemQueueVersionsController", "Brabefen.EntityOperations.SOM.ListItemOperations", "Brabefen.Replicator.EntityMappers.ListItemQueueVersionsEntityMapper", null);
            // Codes 4100 to 4152 have only sub event 0; 4101 and 4102 share operations and mapper
            // but use different controllers, and 4152 differs from 4102 only in mapper.
            register(4100, 0, "Brabefen.Replicator.EventControllers.WorkflowInstanceDeleteController", "Brabefen.EntityOperations.SOM.ListItemWorkflowInstanceOperations", "Brabefen.Replicator.EntityMappers.ListItemWorkflowInstanceCancelEntityMapper", null);
            register(4101, 0, "Brabefen.Replicator.EventControllers.ListItemWorkflowInstanceModifyController", "Brabefen.EntityOperations.SOM.ListItemWorkflowInstanceOperations", "Brabefen.Replicator.EntityMappers.ListItemWorkflowInstanceEntityMapper", null);
            register(4102, 0, "Brabefen.Replicator.EventControllers.ListItemWorkflowInstanceController", "Brabefen.EntityOperations.SOM.ListItemWorkflowInstanceOperations", "Brabefen.Replicator.EntityMappers.ListItemWorkflowInstanceEntityMapper", null);
            register(4152, 0, "Brabefen.Replicator.EventControllers.ListItemWorkflowInstanceController", "Brabefen.EntityOperations.SOM.ListItemWorkflowInstanceOperations", "Brabefen.Replicator.EntityMappers.WebWorkflowInstanceEntityMapper", null);
            // Codes 100 to 103 have rows for sub events 0 and 1; for 100 and 101 the sub event
            // picks the mapper, for 102 and 103 both sub events get the same types.
            register(100, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.ListOperations", "Brabefen.Replicator.EntityMappers.ListAddEntityMapper", null);
            register(100, 1, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.ListOperations", "Brabefen.Replicator.EntityMappers.DocLibAddEntityMapper", null);
            register(101, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ListOperations", "Brabefen.Replicator.EntityMappers.ListUpdateEntityMapper", null);
            register(101, 1, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ListOperations", "Brabefen.Replicator.EntityMappers.DocLibUpdateEntityMapper", null);
            register(102, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.ListOperations", "Brabefen.Replicator.EntityMappers.ListDeleteEntityMapper", null);
            register(102, 1, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.ListOperations", "Brabefen.Replicator.EntityMappers.ListDeleteEntityMapper", null);
            register(103, 0, "Brabefen.Replicator.EventControllers.ReplicatorClearContainerEventController", "Brabefen.EntityOperations.SOM.ListClearOperations", "Brabefen.Replicator.EntityMappers.ListClearEntityMapper", null);
            register(103, 1, "Brabefen.Replicator.EventControllers.ReplicatorClearContainerEventController", "Brabefen.EntityOperations.SOM.ListClearOperations", "Brabefen.Replicator.EntityMappers.ListClearEntityMapper", null);
            // Code 3301 picks its operations by sub event, the list item variant for 0 and the web
            // variant for 1 and 2; the mapper is the same for all three.
            register(3301, 0, "Brabefen.Replicator.EventControllers.RecycleBinItemController", "Brabefen.EntityOperations.SOM.RecycleBinItemListItemOperations", "Brabefen.Replicator.EntityMappers.RecycleBinItemEntityMapper", null);
            register(3301, 1, "Brabefen.Replicator.EventControllers.RecycleBinItemController", "Brabefen.EntityOperations.SOM.RecycleBinItemWebOperations", "Brabefen.Replicator.EntityMappers.RecycleBinItemEntityMapper", null);
            register(3301, 2, "Brabefen.Replicator.EventControllers.RecycleBinItemController", "Brabefen.EntityOperations.SOM.RecycleBinItemWebOperations", "Brabefen.Replicator.EntityMappers.RecycleBinItemEntityMapper", null);
            // Codes 300, 301 and 302 differ only in controller; all three use the same operations
            // and the same mapper.
            register(300, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.UserOperations", "Brabefen.Replicator.EntityMappers.WebUserAddEntityMapper", null);
            register(301, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.UserOperations", "Brabefen.Replicator.EntityMappers.WebUserAddEntityMapper", null);
            register(302, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.UserOperations", "Brabefen.Replicator.EntityMappers.WebUserAddEntityMapper", null);
            // Codes 400 to 402 likewise share operations and mapper and differ in controller.
            register(400, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.PermissionLevelOperations", "Brabefen.Replicator.EntityMappers.WebRoleEntityMapper", null);
            register(401, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.PermissionLevelOperations", "Brabefen.Replicator.EntityMappers.WebRoleEntityMapper", null);
            register(402, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.PermissionLevelOperations", "Brabefen.Replicator.EntityMappers.WebRoleEntityMapper", null);
            // Codes 500 to 502 share operations, each with its own controller and mapper.
            register(500, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.GroupOperations", "Brabefen.Replicator.EntityMappers.GroupAddEntityMapper", null);
            register(501, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.GroupOperations", "Brabefen.Replicator.EntityMappers.GroupUpdateEntityMapper", null);
            register(502, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.GroupOperations", "Brabefen.Replicator.EntityMappers.GroupDeleteEntityMapper", null);
            // Code 602 uses a controller and mapper of its own, while 600 and 601 share one mapper
            // with the generic event and update controllers.
            register(600, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.PermissionOperations", "Brabefen.Replicator.EntityMappers.WebPermissionEntityMapper", null);
            register(601, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.PermissionOperations", "Brabefen.Replicator.EntityMappers.WebPermissionEntityMapper", null);
            register(602, 0, "Brabefen.Replicator.EventControllers.PermissionDeleteController", "Brabefen.EntityOperations.SOM.PermissionOperations", "Brabefen.Replicator.EntityMappers.WebPermissionDeleteEntityMapper", null);
            // Codes 703 and 704 have identical rows; 705 keeps the web file operations with the
            // generic delete controller.
            register(700, 0, "Brabefen.Replicator.EventControllers.WebController", "Brabefen.EntityOperations.SOM.WebOperations", "Brabefen.Replicator.EntityMappers.WebAddEntityMapper", null);
            register(701, 0, "Brabefen.Replicator.EventControllers.WebUpdateController", "Brabefen.EntityOperations.SOM.WebOperations", "Brabefen.Replicator.EntityMappers.WebUpdateEntityMapper", null);
            register(702, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.WebOperations", "Brabefen.Replicator.EntityMappers.WebDeleteEntityMapper", null);
            register(703, 0, "Brabefen.Replicator.EventControllers.WebFileController", "Brabefen.EntityOperations.SOM.WebFileOperations", "Brabefen.Replicator.EntityMappers.WebFileEntityMapper", null);
            register(704, 0, "Brabefen.Replicator.EventControllers.WebFileController", "Brabefen.EntityOperations.SOM.WebFileOperations", "Brabefen.Replicator.EntityMappers.WebFileEntityMapper", null);
            register(705, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.WebFileOperations", "Brabefen.Replicator.EntityMappers.WebFileDeleteEntityMapper", null);
            // Codes 800 to 803 share the site operations; 803 has its own controller and mapper.
            register(800, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.SiteOperations", "Brabefen.Replicator.EntityMappers.SiteAddEntityMapper", null);
            register(801, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.SiteOperations", "Brabefen.Replicator.EntityMappers.SiteUpdateEntityMapper", null);
            register(802, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.SiteOperations", "Brabefen.Replicator.EntityMappers.SiteDeleteEntityMapper", null);
            register(803, 0, "Brabefen.Replicator.EventControllers.SiteBackupController", "Brabefen.EntityOperations.SOM.SiteOperations", "Brabefen.Replicator.EntityMappers.SiteBackupEntityMapper", null);
            // Codes 900 to 912 register no operations; 900 to 902 still pass a mapper name, while
            // 910 to 912 pass none, so the factory sets neither on their controllers.
            register(900, 0, "Brabefen.Replicator.EventControllers.ReplicationMapController", null, "Brabefen.Replicator.EntityMappers.ReplicationMapEntityMapper", null);
            register(901, 0, "Brabefen.Replicator.EventControllers.ReplicationMapController", null, "Brabefen.Replicator.EntityMappers.ReplicationMapEntityMapper", null);
            register(902, 0, "Brabefen.Replicator.EventControllers.ReplicationMapDeleteController", null, "Brabefen.Replicator.EntityMappers.ReplicationMapEntityMapper", null);
            register(910, 0, "Brabefen.Replicator.EventControllers.ReplicationMapFamilyController", null, null, null);
            register(911, 0, "Brabefen.Replicator.EventControllers.ReplicationMapFamilyController", null, null, null);
            register(912, 0, "Brabefen.Replicator.EventControllers.ReplicationMapFamilyDeleteController", null, null, null);
            // Codes 970 and 980 register only a controller type.
            register(970, 0, "Brabefen.Replicator.EventControllers.ReplicatorAdminFarmSettingsController", null, null, null);
            register(980, 0, "Brabefen.Replicator.EventControllers.ReplicatorKPIResultsController", null, null, null);
            // Content type codes 3100 to 3102, and site column codes 3200 to 3202 below, follow
            // one pattern: generic event, update and delete controllers over one operations type,
            // each with its own mapper.
            register(3100, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.ContentTypeOperations", "Brabefen.Replicator.EntityMappers.ContentTypeAddEntityMapper", null);
            register(3101, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ContentTypeOperations", "Brabefen.Replicator.EntityMappers.ContentTypeUpdateEntityMapper", null);
            register(3102, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.ContentTypeOperations", "Brabefen.Replicator.EntityMappers.ContentTypeDeleteEntityMapper", null);
            register(3200, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.SiteColumnOperations", "Brabefen.Replicator.EntityMappers.SiteColumnAddEntityMapper", null);
            register(3201, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.SiteColumnOperations", "Brabefen.Replicator.EntityMappers.SiteColumnUpdateEntityMapper", null);
            register(3202, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.SiteColumnOperations", "Brabefen.Replicator.EntityMappers.SiteColumnDeleteEntityMapper", null);
            // Codes 4000 and 4001 have identical rows per sub event: list association operations
            // for 0, content type association operations for 1, and list association operations
            // with their own controller for 2. Code 4002 uses the same delete row for all three
            // sub events.
            register(4000, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationEntityMapper", null);
            register(4001, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationEntityMapper", null);
            register(4000, 1, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ContentTypeWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationEntityMapper", null);
            register(4001, 1, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.ContentTypeWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationEntityMapper", null);
            register(4000, 2, "Brabefen.Replicator.EventControllers.SPDWorkflowAssociationAddController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationEntityMapper", null);
            register(4001, 2, "Brabefen.Replicator.EventControllers.SPDWorkflowAssociationAddController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationEntityMapper", null);
            register(4002, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationDeleteEntityMapper", null);
            register(4002, 1, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationDeleteEntityMapper", null);
            register(4002, 2, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.ListWorkflowAssociationOperations", "Brabefen.Replicator.EntityMappers.WorkflowAssociationDeleteEntityMapper", null);
            // Codes 4300 to 4302 pair the generic event, update and delete controllers with one
            // operations type.
            register(4300, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", "Brabefen.EntityOperations.SOM.AlertOperations", "Brabefen.Replicator.EntityMappers.AlertAddEntityMapper", null);
            register(4301, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.AlertOperations", "Brabefen.Replicator.EntityMappers.AlertUpdateEntityMapper", null);
            register(4302, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", "Brabefen.EntityOperations.SOM.AlertOperations", "Brabefen.Replicator.EntityMappers.AlertDeleteEntityMapper", null);
            // Code 4400 has only an update row.
            register(4400, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.FeatureOperations", "Brabefen.Replicator.EntityMappers.FeatureUpdateEntityMapper", null);
            // Codes 6000 and 6010 register only a controller, so their controllers receive neither
            // operations nor a mapper name.
            register(6000, 0, "Brabefen.Replicator.EventControllers.ManagedMetadataController", null, null, null);
            register(6010, 0, "Brabefen.Replicator.EventControllers.NavigationTermStoreController", null, null, null);
            // Codes 7000 to 7100 pass a mapper but no operations; 7010 and 7011 have identical
            // rows, and 7012 reuses the same mapper with the delete controller.
            register(7000, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", null, "Brabefen.Replicator.EntityMappers.SocialDataAddEntityMapper", null);
            register(7001, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", null, "Brabefen.Replicator.EntityMappers.SocialDataUpdateEntityMapper", null);
            register(7002, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", null, "Brabefen.Replicator.EntityMappers.SocialDataDeleteEntityMapper", null);
            register(7010, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", null, "Brabefen.Replicator.EntityMappers.SocialDataSetAddEntityMapper", null);
            register(7011, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", null, "Brabefen.Replicator.EntityMappers.SocialDataSetAddEntityMapper", null);
            register(7012, 0, "Brabefen.Replicator.EventControllers.ReplicatorDeleteEventController", null, "Brabefen.Replicator.EntityMappers.SocialDataSetAddEntityMapper", null);
            register(7100, 0, "Brabefen.Replicator.EventControllers.ReplicatorEventController", null, "Brabefen.Replicator.EntityMappers.SocialUserProfileEntityMapper", null);
            // The view rows are not in numeric order: 9000 and 9002 use the view controller, 9001
            // and 9003 the view delete controller, all over the same operations. Order does not
            // affect lookup because each key is distinct.
            register(9000, 0, "Brabefen.Replicator.EventControllers.LookAndFeel.ViewController", "Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.ViewAddEntityMapper", null);
            register(9002, 0, "Brabefen.Replicator.EventControllers.LookAndFeel.ViewController", "Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.ViewUpdateEntityMapper", null);
            register(9001, 0, "Brabefen.Replicator.EventControllers.LookAndFeel.ViewDeleteController", "Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.ViewDeleteEntityMapper", null);
            register(9003, 0, "Brabefen.Replicator.EventControllers.LookAndFeel.ViewDeleteController", "Brabefen.EntityOperations.SOM.LookAndFeel.ViewOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.ViewDeleteEntityMapper", null);
            // Codes 9010 to 9030 each use the generic update controller with their own operations
            // and mapper; 9015 and 9020 share the site settings operations and differ only in
            // mapper.
            register(9010, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteNavigationOperations", "Brabefen.Replicator.EntityMappers.SiteNavigationEntityMapper", null);
            register(9015, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteSettingsOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.SiteMasterPageEntityMapper", null);
            register(9016, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteTitleOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.SiteTitleEntityMapper", null);
            register(9017, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteWelcomePageOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.SiteWelcomePageEntityMapper", null);
            register(9018, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteTreeViewOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.SiteTreeViewEntityMapper", null);
            register(9019, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteThemeOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.SiteThemeEntityMapper", null);
            register(9020, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.SiteSettingsOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.SiteLogoEntityMapper", null);
            register(9030, 0, "Brabefen.Replicator.EventControllers.ReplicatorUpdateEventController", "Brabefen.EntityOperations.SOM.LookAndFeel.WebPartPageOperations", "Brabefen.Replicator.EntityMappers.LookAndFeel.WebPartPageEntityMapper", null);
            // Handed back as a plain mutable dictionary and stored in the static field; after this
            // nothing in the factory writes to it.
            return cache;
        }
    }
}
