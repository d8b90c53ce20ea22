/*
 * Cancels the queued replication packages of one web site on the publish server, and can also walk
 * into its child web sites. Execute resolves the Url to a web entity, loads its child containers,
 * and passes it to cleanWeb. cleanWeb scans every package on PublishServer and marks as cancelled
 * each one whose WebID matches the site and whose direction matches the job's direction. The
 * IncludeChildren argument is parsed into _includeChildren, which turns the recursion on.
 */
using System;
using System.ComponentModel;
using Lorvevex.Replicator.Jobs.Queues;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class MapQueueClear : QueueBase
    {
        /// <summary>
        /// Defaults to false, so only the named web site is cleared unless IncludeChildren is
        /// supplied.
        /// </summary>
        protected bool _includeChildren = false;

        public MapQueueClear() : base() { }

        public override string Name
        {
            get { return "Map Clear Queue"; }
        }

        public override string Description
        {
            get
            {
                string description = "Clear all the queued Replication Packages for the specified Web Site." + Environment.NewLine + Environment.NewLine;
                description += "Url                   - Enter a Url to a Web Site." + Environment.NewLine;
                description += "Direction             - Specify whether to target Outbound or Inbound Packages." + Environment.NewLine;
                description += "IncludeChildren       - Clear the queued Replication Packages for the specified" + Environment.NewLine;
                description += "                        Web Site and any child Web Sites." + Environment.NewLine;
                description += Environment.NewLine;
                description += "Example:" + Environment.NewLine;
                description += "repadm -o MapClearQueue -Url http://localwebapplication -Direction Inbound -IncludeChildren True";

                return description;
            }
        }

        public override string Help
        {
            get
            {
                string help = "Arguments:" + Environment.NewLine;
                help += "\t\t-Url <Url>" + Environment.NewLine;
                help += "\t\t[-Direction <Inbound|Outbound>]" + Environment.NewLine;
                help += "\t\t-IncludeChildren <True|False>" + Environment.NewLine;

                return help;
            }
        }

        /// <summary>
        /// String-typed so the command-line text can be parsed with Convert.ToBoolean: "True" or
        /// "false" in any case parse, null yields false, and any other text throws FormatException.
        /// </summary>
        public string IncludeChildren
        {
            get { return _includeChildren.ToString(); }
            set { _includeChildren = Convert.ToBoolean(value); }
        }

        /// <summary>
        /// Packages match on WebID equal to the entity's EntityId, so child-site packages are
        /// reached only through the recursive calls. Matching packages are marked cancelled through
        /// MarkCancelled and are not taken out of the collection.
        /// </summary>
        private void cleanWeb(Brabefen.Replicator.Entities.ReplicatorWebEntity Web, bool IncludeChildren)
        {
            foreach (ReplicationPackage RP in PublishServer.ReplicationPackages)
            {
                // A job direction of Both acts as a wildcard that matches packages of either
                // direction.
                if (RP.Direction == this._replicationDirection || _replicationDirection == Brabefen.Replicator.Interfaces.ReplicationDirection.Both)
                {
                    if (RP.WebID == Web.EntityId)
                    {
                        RP.MarkCancelled();
                        Output.WriteVerbose("Replicator package '{0}' has been removed.", RP.PackageID);
                    }
                }
            }

            if (IncludeChildren)
            {
                // Only children that are replicator web entities recurse, and an exception from
                // one child's subtree is swallowed so its siblings are still processed.
                foreach (Brabefen.Entities.IEntity x in Web.ChildContainers)
                {
                    if (x is Brabefen.Replicator.Entities.ReplicatorWebEntity)
                    {
                        try
                        {
                            cleanWeb(x as Brabefen.Replicator.Entities.ReplicatorWebEntity, _includeChildren);
                        }
                        catch { }
                    }
                }
            }
        }

        public override void Execute()
        {
            // The cast requires the Url to resolve to a replicator web entity, and any other
            // entity type throws InvalidCastException.
            Brabefen.Replicator.Entities.ReplicatorWebEntity Web = (Brabefen.Replicator.Entities.ReplicatorWebEntity)this.PublishServer.Connection.FetchEntityByURL(null, Url, Brabefen.Entities.LogicalContainerType.WebSite, true);
            WebOperations WebOps = new WebOperations();
            // Child containers must be filled before cleanWeb runs, because its recursion
            // enumerates Web.ChildContainers.
            WebOps.FillEntity(Web, EntityFillLevel.ChildContainers);
            cleanWeb(Web, _includeChildren);
        }
    }
}
