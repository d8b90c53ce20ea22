using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Entities.Social;
using Brabefen.Replicator.EntityMappers;

namespace Lorvevex.Replicator.Serialization
{
    /// <summary>
    /// Binds the types named in replication data (packages, settings, KPI state) to the types of
    /// this version. The entity surrogates write entities under the type names older versions of
    /// the replicator used ("Lorvevex.Replicator.Utilities.ListItem" and the like); those names
    /// bind back to the entity types the surrogates read. Any other type binds by its name in the
    /// named assembly, whatever version of that assembly wrote it.
    /// </summary>
    public class ReplicationBinder : SerializationBinder
    {
        private static readonly Dictionary<string, Type> _legacyTypes = new Dictionary<string, Type>
        {
            { "Lorvevex.Replicator.Utilities.RoleAssignment", typeof(ReplicatorPermissionEntity) },
            { "Lorvevex.Replicator.Utilities.Role", typeof(PermissionLevelEntityPair) },
            { "Lorvevex.Replicator.Utilities.ContentType", typeof(ReplicatorContentTypeEntity) },
            { "Lorvevex.Replicator.Utilities.Group", typeof(GroupPair) },
            { "Lorvevex.Replicator.Utilities.User", typeof(ReplicatorUserEntity) },
            { "Lorvevex.Replicator.Utilities.ListItem", typeof(ReplicatorListItemEntity) },
            { "Lorvevex.Replicator.Utilities.DocLibItem", typeof(ReplicatorListItemEntity) },
            { "Lorvevex.Replicator.SharePointEntities.List", typeof(ReplicatorListEntity) },
            { "Lorvevex.Replicator.SharePointEntities.DocSet", typeof(DocSetEntity) },
            { "Lorvevex.Replicator.SharePointEntities.Features", typeof(FeaturesEntity) },
            { "Lorvevex.Replicator.SharePointEntities.DataConnectionLibraryItem", typeof(DataConnectionLibraryItemEntity) },
            { "Lorvevex.Replicator.SharePointEntities.ListItemWorkFlowInstance", typeof(ListItemWorkflowInstanceEntity) },
            { "Lorvevex.Replicator.SharePointEntities.WebWorkFlowInstance", typeof(WorkflowInstanceEntity) },
            { "Lorvevex.Replicator.SharePointEntities.WebWorkflowAssociation", typeof(WorkflowAssociationEntityPair) },
            { "Lorvevex.Replicator.SharePointEntities.ListWorkflowAssociation", typeof(ListWorkflowAssociationEntityPair) },
            { "Lorvevex.Replicator.SharePointEntities.ContentTypeWorkflowAssociation", typeof(ContentTypeWorkflowAssociationEntityPair) },
            { "Lorvevex.Replicator.SharePointEntities.SPDWorkflowAssociation", typeof(SPDWorkflowAssociationEntityPair) },
            { "Lorvevex.Replicator.SharePointEntities.SPDWebWorkflowAssociation", typeof(SPDWebWorkflowAssociationEntityPair) },
            { "Lorvevex.Replicator.SharePointEntities.ppWebPart", typeof(WebPartEntity) },
            { "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendar", typeof(AggregationCalendarEntity) },
            { "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendars", typeof(AggregationCalendarsEntity) },
            { "Lorvevex.Replicator.SharePointEntities.ppAggregationCalendarSettings", typeof(AggregationCalendarSettingsEntity) },
            { "Lorvevex.Replicator.SharePointEntities.SocialCommentData", typeof(SocialCommentEntity) },
            { "Lorvevex.Replicator.SharePointEntities.SocialRatingData", typeof(SocialRatingEntity) },
            { "Lorvevex.Replicator.SharePointEntities.SocialTagData", typeof(SocialTagEntity) },
            { "Lorvevex.Replicator.SharePointEntities.SocialDataEntity", typeof(Brabefen.Replicator.Entities.SocialDataEntity) },
            { "Lorvevex.Replicator.SharePointEntities.SocialUserProfileEntity", typeof(SocialUserProfileEntity) },
            { "Lorvevex.PresentationPublisher.EventHandlers.FileHelper", typeof(FileEntity) },
            { "Lorvevex.PresentationPublisher.EventHandlers.NavigationNode", typeof(NavigationNodeEntity) },
            { "Lorvevex.PresentationPublisher.ppPageUrlFields", typeof(PageUrlFieldsEntity) },
            { "Lorvevex.PresentationPublisher.SiteNavigationData", typeof(SiteNavigationDataEntity) },
            { typeof(List<Lorvevex.Replicator.SharePointEntities.List>).FullName, typeof(List<ReplicatorListEntity>) }
        };

        public static ReplicationBinder Create()
        {
            return new ReplicationBinder();
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type;
            if (_legacyTypes.TryGetValue(typeName, out type))
            {
                return type;
            }

            type = Type.GetType(String.Format("{0}, {1}", typeName, new AssemblyName(assemblyName).Name));
            if (type == null)
            {
                type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            }
            return type;
        }
    }
}
