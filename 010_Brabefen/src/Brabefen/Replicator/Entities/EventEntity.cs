/*
 * Holds one event as plain auto-properties with no validation or logic: its ids, type and sub-type
 * codes, time, family, parent repository id and an older entity.
 */
namespace Brabefen.Replicator.Entities
{
    using System;

    using Brabefen.Entities;

    public class EventEntity
    {
        public Guid id { get; set; }

        public Guid EventGroupId { get; set; }

        public int EventTypeId { get; set; }

        public int SubEventTypeId { get; set; }

        public DateTime EventTime { get; set; }

        public Guid FamilyId { get; set; }

        public string ParentRepositoryId { get; set; }

        public IEntity OldEntity { get; set; }
    }
}
