/*
 * Wraps a BinaryFormatter that is set up from one static table, Surrogates, which pairs each
 * entity type with a surrogate factory and, optionally, the stored type name read back as that
 * type. The private constructor registers one surrogate for each distinct type in a
 * SurrogateSelector under a streaming context holding the caller's state. It then attaches a
 * ReplicationBinder built from the same table, so one entry governs both how a type is written and
 * which stored name maps to it. The Create overloads only choose the state, and every IFormatter
 * member forwards to the inner formatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Entities.Social;
using Brabefen.Replicator.Serialization.Surrogates;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.Serialization
{
    /// <summary>
    /// The binary formatter of replication packages and stored settings: a BinaryFormatter whose
    /// surrogates write the entities in the stored form of earlier releases, and whose binder reads
    /// those stored forms back as today's entities. State handed to Create (the package being read
    /// or written) travels in the streaming context.
    /// </summary>
    public class ReplicationBinaryFormatter : IFormatter
    {
        /// <summary>
        /// One surrogate: the type it stands for, the type name it writes when that is the name of
        /// an earlier release's type, and how to make it.
        /// </summary>
        internal class SurrogateEntry
        {
            /// <summary>
            /// LegacyTypeName may be null, as for List&lt;ReplicatorListEntity&gt; or the
            /// replication maps; such an entry only registers a surrogate and adds nothing to the
            /// binder's name table.
            /// </summary>
            public SurrogateEntry(Type Type, string LegacyTypeName, Func<ISerializationSurrogate> CreateSurrogate)
            {
                this.Type = Type;
                this.LegacyTypeName = LegacyTypeName;
                this.CreateSurrogate = CreateSurrogate;
            }

            /// <summary>
            /// Used as the key in two places: the selector registration in the constructor and the
            /// binder's name-to-type dictionary.
            /// </summary>
            public Type Type { get; private set; }
            public string LegacyTypeName { get; private set; }
            /// <summary>
            /// A factory rather than an instance, so each formatter gets its own surrogate objects;
            /// it is called only for the first entry of each Type, so the DocLibItem entry's
            /// factory is never invoked.
            /// </summary>
            public Func<ISerializationSurrogate> CreateSurrogate { get; private set; }
        }

        /// <summary>
        /// Every surrogate of Brabefen.Replicator.Serialization.Surrogates with the type it handles.
        /// Where two types write the same legacy name, the first listed is the one read back.
        /// </summary>
        internal static readonly SurrogateEntry[] Surrogates = new SurrogateEntry[]
        {
            new SurrogateEntry(typeof(ReplicatorUserEntity), "Lorvevex.Replicator.Utilities.User", () => new UserSurrogate()),
            new SurrogateEntry(typeof(ReplicatorGroupEntity), "Lorvevex.Replicator.Utilities.Group", () => new GroupSurrogate()),
            new SurrogateEntry(typeof(GroupPair), "Lorvevex.Replicator.Utilities.Group", () => new GroupPairSurrogate()),
            new SurrogateEntry(typeof(ReplicatorPermissionEntity), "Lorvevex.Replicator.Utilities.RoleAssignment", () => new RoleAssignmentSurrogate()),
            new SurrogateEntry(typeof(PermissionLevelEntityPair), "Lorvevex.Replicator.Utilities.Role", () => new RoleSurrogate()),
            new SurrogateEntry(typeof(ReplicatorContentTypeEntity), "Lorvevex.Replicator.Utilities.ContentType", () => new ContentTypeSurrogate()),
            new SurrogateEntry(typeof(ReplicatorListItemEntity), "Lorvevex.Replicator.Utilities.ListItem", () => new LegacyListItemSurrogate()),
            new SurrogateEntry(typeof(ReplicatorListItemEntity), "Lorvevex.Replicator.Utilities.DocLibItem", () => new LegacyListItemSurrogate()),
            new SurrogateEntry(typeof(ReplicatorListEntity), "Lorvevex.Replicator.SharePointEntities.List", () => new ListSurrogate()),
            new SurrogateEntry(typeof(List<ReplicatorListEntity>), null, () => new ListListSurrogate()),
            new SurrogateEntry(typeof(DataConnectionLibraryItemEntity), "Lorvevex.Replicator.SharePointEntities.DataConnectionLibraryItem", () => new DataConnectionLibraryItemSurrogate()),
            new SurrogateEntry(typeof(DocSetEntity), "Lorvevex.Replicator.SharePointEntities.DocSet", () => new DocSetSurrogate()),
            new SurrogateEntry(typeof(VideoSetEntity), null, () => new DocSetSurrogate()),
            new SurrogateEntry(typeof(VideoSetEntity.VideoRendition), "Lorvevex.Replicator.SharePointEntities.DocSet+VideoRendition", () => new VideoRenditionSurrogate()),
            new SurrogateEntry(typeof(FeaturesEntity), "Lorvevex.Replicator.SharePointEntities.Features", () => new FeatureSurrogate()),
            new SurrogateEntry(typeof(FileEntity), "Lorvevex.PresentationPublisher.EventHandlers.FileHelper", () => new FileHelperSurrogate()),
            new SurrogateEntry(typeof(SocialDataEntity), "Lorvevex.Replicator.SharePointEntities.SocialDataEntity", () => new SocialDataSurrogate()),
            new SurrogateEntry(typeof(SocialCommentEntity), "Lorvevex.Replicator.SharePointEntities.SocialCommentData", () => new SocialCommentSurrogate()),
            new SurrogateEntry(typeof(SocialRatingEntity), "Lorvevex.Replicator.SharePointEntities.SocialRatingData", () => new SocialRatingSurrogate()),
            new SurrogateEntry(typeof(SocialTagEntity), "Lorvevex.Replicator.SharePointEntities.SocialTagData", () => new SocialTagSurrogate()),
            new SurrogateEntry(typeof(DeletedSocialDataInfo), "Lorvevex.Replicator.SharePointEntities.DeletedSocialDataInfo", () => new DeletedSocialDataInfoSurrogate()),
            new SurrogateEntry(typeof(SocialUserProfileEntity), "Lorvevex.Replicator.SharePointEntities.SocialUserProfileEntity", () => new SocialUserProfileSurrogate()),
            new SurrogateEntry(typeof(ListItemWorkflowInstanceEntity), "Lorvevex.Replicator.SharePointEntities.ListItemWorkFlowInstance", () => new ListItemWorkflowInstanceSurrogate()),
            new SurrogateEntry(typeof(WorkflowInstanceEntity), "Lorvevex.Replicator.SharePointEntities.WebWorkFlowInstance", () => new WebWorkflowInstanceSurrogate()),
            new SurrogateEntry(typeof(ListWorkflowAssociationEntityPair), "Lorvevex.Replicator.SharePointEntities.ListWorkflowAssociation", () => new ListWorkflowAssociationSurrogate()),
            new SurrogateEntry(typeof(ContentTypeWorkflowAssociationEntityPair), "Lorvevex.Replicator.SharePointEntities.ContentTypeWorkflowAssociation", () => new ContentTypeWorkflowAssociationSurrogate()),
            new SurrogateEntry(typeof(SPDWorkflowAssociationEntityPair), "Lorvevex.Replicator.SharePointEntities.SPDWorkflowAssociation", () => new SPDWorkflowAssociationSurrogate()),
            new SurrogateEntry(typeof(SPDWebWorkflowAssociationEntityPair), "Lorvevex.Replicator.SharePointEntities.SPDWebWorkflowAssociation", () => new SPDWorkflowAssociationSurrogate()),
            new SurrogateEntry(typeof(WorkflowAssociationEntityPair), "Lorvevex.Replicator.SharePointEntities.WebWorkflowAssociation", () => new WebWorkflowAssociationSurrogate()),
            new SurrogateEntry(typeof(NavigationNodeEntity), "Lorvevex.PresentationPublisher.EventHandlers.NavigationNode", () => new NavigationNodeSurrogate()),
            new SurrogateEntry(typeof(SiteNavigationDataEntity), "Lorvevex.PresentationPublisher.SiteNavigationData", () => new SiteNavigationDataSurrogate()),
            new SurrogateEntry(typeof(AggregationCalendarSettingsEntity), "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendarSettings", () => new PPAggregationCalendarSettingsSurrogate()),
            new SurrogateEntry(typeof(AggregationCalendarEntity), "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendar", () => new PPAggregationCalendarSurrogate()),
            new SurrogateEntry(typeof(AggregationCalendarsEntity), "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendars", () => new PPAggregationCalendarsSurrogate()),
            new SurrogateEntry(typeof(PageUrlFieldsEntity), "Lorvevex.PresentationPublisher.ppPageUrlFields", () => new PPPageUrlFieldsSurrogate()),
            new SurrogateEntry(typeof(WebPartEntity), "Lorvevex.Replicator.SharePointEntities.ppWebPart", () => new PPWebPartSurrogate()),
            new SurrogateEntry(typeof(ReplicationPackageEvent.SourceMapContainerInfo), null, () => new SourceMapContainerInfoSurrogate()),
            new SurrogateEntry(typeof(LegacyReplicationMapFamiliesDS), "Lorvevex.Replicator.BusinessEntities.ReplicationMapFamiliesDS", () => new LegacyReplicationMapFamiliesDSSurrogate()),
            new SurrogateEntry(typeof(ReplicationMapFamily), null, () => new LegacyReplicationMapFamilySurrogate()),
            new SurrogateEntry(typeof(Rule), null, () => new LegacyRuleSurrogate()),
            new SurrogateEntry(typeof(VirtualServerReplicationMap), null, () => new ReplicationMapSurrogate()),
            new SurrogateEntry(typeof(SiteReplicationMap), null, () => new ReplicationMapSurrogate()),
            new SurrogateEntry(typeof(ListReplicationMap), null, () => new ReplicationMapSurrogate()),
            new SurrogateEntry(typeof(FolderReplicationMap), null, () => new ReplicationMapSurrogate()),
            new SurrogateEntry(typeof(WebReplicationMap), null, () => new WebReplicationMapSurrogate())
        };

        /// <summary>
        /// The single BinaryFormatter that holds the selector, context and binder; all reading and
        /// writing goes through it.
        /// </summary>
        private readonly BinaryFormatter _formatter;

        private ReplicationBinaryFormatter(object State)
        {
            SurrogateSelector selector = new SurrogateSelector();
            // The same context is given to AddSurrogate and to the BinaryFormatter, so surrogates
            // can reach the caller's state through StreamingContext.Context while they read or
            // write.
            StreamingContext context = new StreamingContext(StreamingContextStates.All, State);
            HashSet<Type> added = new HashSet<Type>();
            foreach (SurrogateEntry entry in Surrogates)
            {
                // AddSurrogate throws ArgumentException when a surrogate for the same type and
                // context is already registered; HashSet.Add returns false for a repeat, so the
                // second ReplicatorListItemEntity entry is skipped here and only contributes its
                // legacy name to the binder.
                if (added.Add(entry.Type))
                    selector.AddSurrogate(entry.Type, context, entry.CreateSurrogate());
            }
            _formatter = new BinaryFormatter(selector, context);
            // Set after the formatter is built; the binder's table comes from the same Surrogates
            // array, so an entry added there is both written and read back without further
            // changes.
            _formatter.Binder = ReplicationBinder.Create();
        }

        /// <summary>
        /// A formatter without state, for stored settings and KPI sets.
        /// </summary>
        public static ReplicationBinaryFormatter Create()
        {
            // With null state StreamingContext.Context is null, so surrogates that look for a
            // package find none.
            return new ReplicationBinaryFormatter(null);
        }

        /// <summary>
        /// A formatter whose streaming context carries the given state, for example the package.
        /// </summary>
        public static ReplicationBinaryFormatter Create(object State)
        {
            return new ReplicationBinaryFormatter(State);
        }

        /// <summary>
        /// A formatter whose streaming context carries the first of the given objects.
        /// </summary>
        public static ReplicationBinaryFormatter Create(object[] State)
        {
            // Only the first element is kept: {package, other} gives package as the state, while a
            // null or empty array behaves like Create().
            return new ReplicationBinaryFormatter(State != null && State.Length > 0 ? State[0] : null);
        }

        public SerializationBinder Binder
        {
            get { return _formatter.Binder; }
            // Assigning another binder drops the mapping from legacy names such as
            // "Lorvevex.Replicator.Utilities.User" to the current entity types, unless the new
            // binder supplies it.
            set { _formatter.Binder = value; }
        }

        /// <summary>
        /// The surrogates keep the context they were registered with; a context set here is used by
        /// the formatter and the ISerializable types it reads and writes. Without state of its own it
        /// keeps the formatter's, which the surrogates are found by.
        /// </summary>
        public StreamingContext Context
        {
            get { return _formatter.Context; }
            // Example: on a formatter made with Create(package), assigning new
            // StreamingContext(StreamingContextStates.Persistence) gives state Persistence with
            // package still as Context, because the supplied Context is null.
            set { _formatter.Context = new StreamingContext(value.State, value.Context ?? _formatter.Context.Context); }
        }

        public ISurrogateSelector SurrogateSelector
        {
            get { return _formatter.SurrogateSelector; }
            // Replacing the selector discards every surrogate registered from Surrogates, so the
            // entity types are then serialized without them.
            set { _formatter.SurrogateSelector = value; }
        }

        public object Deserialize(Stream serializationStream)
        {
            // Each type name in the stream goes through the binder first, so a stored legacy name
            // resolves to the entity type from the table, and the surrogate registered for that
            // type fills the object.
            return _formatter.Deserialize(serializationStream);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            // An object whose type has a registered surrogate is written through that surrogate's
            // GetObjectData, with the state given to Create available in the context.
            _formatter.Serialize(serializationStream, graph);
        }
    }
}
