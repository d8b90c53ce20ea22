/*
 * Entity contract for a rule condition that evaluates a SharePoint event in its site, web, list
 * and item context to a boolean, and can reset its state.
 */
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEvents;

namespace Lorvevex.Replicator.Rules.Conditions
{
    public interface IRuleCondition : IEntity
    {
        bool Process(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, Event SharePointEvent);
        void ResetState();
    }
}
