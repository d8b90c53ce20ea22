/*
 * Rule action kinds, skip or skip and delete. Also defines the entity contract for running an
 * action against a SharePoint event in its site, web, list and item context, and for resetting its
 * state.
 */
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEvents;

namespace Lorvevex.Replicator.Rules.Actions
{
    public enum RuleActions
    {
        Skip = 0,
        SkipAndDelete = 1
    }

    public interface IRuleAction : IEntity
    {
        void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, Event SharePointEvent);
        void ResetState();
    }
}
