/*
 * Converts the tree-view and quick-launch flags of a web entity to a field table and back.
 * Serialize writes the new entity's two flags. Deserialize sets them on a new ReplicatorWebEntity,
 * which becomes both sides of the event.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Replicator.Entities;
    using Lorvevex.Replicator.EventHandlers;

    internal class SiteTreeViewEntityMapper : EntityMapperBase
    {
        private const string TREE_VIEW_ENABLED = "_TreeViewEnabled";
        private const string QUICK_LAUNCH_ENABLED = "_QuickLaunchEnabled";

        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteTreeViewUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorWebEntity oldTreeViewEnabled = (ReplicatorWebEntity) Event.OldEntity;
            ReplicatorWebEntity newTreeViewEnabled = (ReplicatorWebEntity) Event.NewEntity;

            // If the new entity is null, nothing is written.
            if (newTreeViewEnabled != null)
            {
                Fields[TREE_VIEW_ENABLED] = newTreeViewEnabled.TreeViewEnabled;
                Fields[QUICK_LAUNCH_ENABLED] = newTreeViewEnabled.QuickLaunchEnabled;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // DeserializedEntityType is not used here; the result is always a ReplicatorWebEntity.
            ReplicatorWebEntity entity = new ReplicatorWebEntity();

            // A null string converts to false. Text other than true or false in any case throws
            // FormatException.
            entity.TreeViewEnabled = Convert.ToBoolean(getField<string>(Fields, TREE_VIEW_ENABLED));
            entity.QuickLaunchEnabled = Convert.ToBoolean(getField<string>(Fields, QUICK_LAUNCH_ENABLED));

            // Old and new are the same instance.
            Event.OldEntity = entity;
            Event.NewEntity = entity;
        }
    }
}
