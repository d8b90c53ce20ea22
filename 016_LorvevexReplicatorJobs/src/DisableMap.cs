/*
 * Disables one or more replication maps and every descendant map whose container type passes the
 * IncludeChildTypes filter. When MapObject is set, that map is the starting point. Otherwise,
 * after the URL checks in MapBase.Execute, the starting maps are the one map for the given
 * MapFamily, or the map in each map family of the publish server that is anchored on the container
 * chosen by Type. AddToContainer walks each starting map's child tree into repMaps. Every
 * collected map then gets Enabled set to false and is saved with Update.
 */
using System;
using System.Collections.Generic;
using Brabefen.Entities;
using Brabefen.Replicator;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class DisableMap : MapBase
    {
        /// <summary>
        /// Filled only by AddToContainer during Execute and read straight after it, so one Execute
        /// call collects and disables one batch.
        /// </summary>
        private List<ReplicationMap> repMaps = new List<ReplicationMap>();

        public DisableMap()
        {
        }

        /// <summary>
        /// Get the name of the Job.
        /// </summary>
        public override string Name
        {
            get { return "Disable Map"; }
        }

        /// <summary>
        /// Get a description of the Job.
        /// </summary>
        public override string Description
        {
            get
            {
                string description = "Disables the Replication Map associated with a specified Url" + Environment.NewLine;
                description += "and Map Family, if specified." + Environment.NewLine + Environment.NewLine;
                description += "Url               - Enter a Url to a Web Application, Site Collection or Web Site" + Environment.NewLine;
                description += "Type              - Specify whether the Url is to a Web Application, Web Site or a Site Collection." + Environment.NewLine;
                description += "IncludeChildTypes - Include specified child replication map types. If you do not specify a value, then no child replication maps are queued. Available choices are WebApplication, SiteCollection, WebSite, List and Folder." + Environment.NewLine;
                description += "MapFamily         -Enter a name for a Map Family." + Environment.NewLine;
                description += Environment.NewLine;
                description += "Example:" + Environment.NewLine;
                description += "repadm -o DisableMap -Url http://localwebapplication";
                return description;
            }
        }

        /// <summary>
        /// Information about the arguments that this Job takes.
        /// </summary>
        public override string Help
        {
            get
            {
                string help = "Arguments:" + Environment.NewLine;
                help += "\t\t-Url <Url>" + Environment.NewLine;
                help += "\t\t[-MapFamily <Map Family Name>]" + Environment.NewLine;
                help += "\t\t-Type <WebApplication|SiteCollection|WebSite>" + Environment.NewLine;
                help += "\t\t[-IncludeChildren [<True|False>]]" + Environment.NewLine;
                return help;
            }
        }

        /// <summary>
        /// Preform the work that this Job is to do.
        /// </summary>
        public override void Execute()
        {
            // If the map object is not set then base the details on a URL.
            if (MapObject == null)
            {
                // Runs the base checks first: a missing Url throws, and a SiteCollection or
                // WebSite Url must match the resolved SharePoint object exactly.
                base.Execute();

                // _mapTypeSet becomes true only through the Type setter. The WebSite default of
                // _mapType is therefore never used silently here.
                if (!_mapTypeSet)
                {
                    throw new Exception("Map Type parameter is missing");
                }

                Replicator rep = new Replicator();

                // Resolved from a new Replicator rather than through the cached PublishServer
                // property. Only its AllReplicationMapFamilies is read, in the loop below.
                PublishServer publishServer = rep.PublishServers.GetPublishServerByURL(_url);

                ReplicationMap map = null;

                // With a family name, getMap(false) looks up that one family's map on
                // MapContainer. A null result becomes the "cannot be found" error instead of an
                // empty batch.
                if (!string.IsNullOrEmpty(this.MapFamily))
                {
                    map = this.getMap(false);

                    if (map == null)
                    {
                        throw new ReplicatorException(string.Format("Replication map for MapFamily, {0}, cannot be found.", this.MapFamily));
                    }

                    this.AddToContainer(map);
                }
                else
                {
                    IEntity mapEntity = null;

                    // Only these three types are mapped to an entity. List, Folder or any other
                    // type leaves mapEntity null when it reaches the fetch below.
                    switch (_mapType)
                    {
                        case ReplicationMap.ReplicationMapType.SiteCollection:
                            mapEntity = this.Site.Entity;
                            break;
                        case ReplicationMap.ReplicationMapType.WebSite:
                            mapEntity = this.Web.Entity;
                            break;
                        case ReplicationMap.ReplicationMapType.WebApplication:
                            mapEntity = this.PublishServer.Entity;
                            break;
                    }

                    // Tries every map family on the server, because without a family name any of
                    // them may hold a map for this container. Families with no map return null and
                    // are skipped.
                    foreach (ReplicationMapFamily mapFamily in publishServer.AllReplicationMapFamilies)
                    {
                        map = (ReplicationMap)this.PublishServer.Connection.FetchMapByEntityContainer(mapEntity, mapFamily.Id, false);

                        if (map != null)
                        {
                            this.AddToContainer(map);
                        }
                    }
                }
            }
            else
            {
                // An explicit MapObject skips base.Execute, so no Url or Type is needed on this
                // path.
                this.AddToContainer(MapObject);
            }

            // Thrown when nothing was collected, for example when no family had a map or the
            // filter excluded every map in the tree.
            if (repMaps.Count == 0)
            {
                throw new ReplicatorException("No replication maps found to disable.");
            }

            int updatedMaps = 0;
            foreach (ReplicationMap repMap in repMaps)
            {
                // Update is called on each map in turn. If Update throws part way through, the
                // maps already updated stay disabled and the verbose count is never written.
                repMap.Enabled = false;
                repMap.Update();
                updatedMaps++;
            }

            this.Output.WriteVerbose(string.Format("{0} map(s) have been disabled.", updatedMaps));
        }

        /// <summary>
        /// Walks a map and all its descendants depth first. getReplicationMaps(true) supplies the
        /// children of each level, and each child is handled by the same filter and recursion.
        /// </summary>
        private void AddToContainer(ReplicationMap map)
        {
            // The test passes only when every bit of the map's LogicalContainerType is also set in
            // _includeChildTypes. For example, with IncludeChildTypes "List", a WebSite map is
            // left out but its List children are still added.
            if ((_includeChildTypes & map.LogicalContainerType) == map.LogicalContainerType)
            {
                repMaps.Add(map);
            }

            // The recursion runs whether or not the parent passed the filter. This lets an
            // excluded parent still yield matching descendants.
            foreach (ReplicationMap rep in map.GetReplicationMaps(true))
            {
                AddToContainer(rep);
            }
        }
    }
}
