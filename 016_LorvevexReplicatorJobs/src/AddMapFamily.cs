/*
 * Creates a replication map family on a publish server and attaches it to a replication group.
 * Each property setter stores its argument and, where needed, a flag saying it was supplied, so
 * Execute can tell an omitted option from a default. Execute checks the name, map type and
 * licence. It then finds the target entity for the chosen type, adds the family, applies name,
 * enabled state, event count and group, and saves it. The ReplicationGroup setter looks up groups
 * on PublishServer, so that server must be reachable when the property is assigned.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Lorvevex.Replicator;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Diagnostics;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Entities;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class AddMapFamily : MapBase
    {
        #region Variables

        /// <summary>
        /// Execute copies _enabled to the new family only when this flag is true, so an omitted
        /// -Enabled leaves whatever state the family gets when it is added.
        /// </summary>
        protected bool _enabledSet = false;
        protected bool _enabled = false;

        /// <summary>
        /// _replicationGroup holds the resolved group object; _replicationGroupName keeps the raw
        /// text typed by the user, so the getter can still report a name that matched no group.
        /// </summary>
        protected ReplicationGroup _replicationGroup = null;
        protected string _replicationGroupName = null;

        /// <summary>
        /// 25 is what a new family receives when -MaxEventCount is omitted, because Execute writes
        /// this value to the family whether or not it was supplied.
        /// </summary>
        private int _maxEventCount = 25;
        protected bool _maxEventCountSet = false;
        #endregion

        #region Properties

        public AddMapFamily()
        {
        }

        public override string Name
        {
            get { return "Add Map Family"; }
        }

        public override string Description
        {
            get
            {
                string xDescription = "Add a new Map Family with the specified settings." + Environment.NewLine;
                xDescription += "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
                xDescription += "MapFamily             - Enter a name for the Map Family." + Environment.NewLine;
                xDescription += "Type                  - Specify whether the Url is to a Web" + Environment.NewLine;
                xDescription += "                        Application, Site Collection, Web Site or a Folder. " + Environment.NewLine;
                xDescription += "Enabled               - Enable or disable the Map Family when created. If you" + Environment.NewLine;
                xDescription += "                        do not specify a value, then the family will be" + Environment.NewLine;
                xDescription += "                        disabled. (optional)" + Environment.NewLine;      
                xDescription += "ReplicationGroup      - Enter a name for the Replication Group being set. If you" + Environment.NewLine;
                xDescription += "                        do not specify a Replication Group, then the default" + Environment.NewLine;
                xDescription += "                        group will be used. If there is no default group, then" + Environment.NewLine;
                xDescription += "                        you must specify the group with this command. (optional)" + Environment.NewLine;  
                xDescription += "MaxEventCount         - Specify the maximum number of events that will be" + Environment.NewLine;
                xDescription += "                        included in a replication package. (optional)" + Environment.NewLine;
                xDescription += Environment.NewLine;
                xDescription += "Example:" + Environment.NewLine;
                xDescription += "repadm -o AddMapFamily -Url http://localwebapplication -Type WebApplication -MapFamily 'Map Family Name' -ReplicationGroup 'Group Name'";
                return xDescription;
            }
        }

        public override string Help
        {
            get
            {
                string xHelpText = "Arguments:" + Environment.NewLine;
                xHelpText += "\t-Url <Url>" + Environment.NewLine;
                xHelpText += "\t-Type <WebApplication|SiteCollection|WebSite|Folder>" + Environment.NewLine;
                xHelpText += "\t-MapFamily <Map Family Name>" + Environment.NewLine;
                xHelpText += "\t[-ReplicationGroup <Replication Group Name>]" + Environment.NewLine;
                xHelpText += "\t[-Enabled <True|False>]" + Environment.NewLine;
                xHelpText += "\t[-MaxEventCount <1 - 500>]" + Environment.NewLine;
                return xHelpText;
            }
        }

        /// <summary>
        /// Indicates if enabled is true or false.
        /// </summary>
        public string Enabled
        {
            get { return _enabled.ToString(); }
            set
            {
                // Convert.ToBoolean accepts "True" or "False" in any letter case and turns a null
                // value into false; any other text throws FormatException when the property is
                // assigned.
                _enabled = Convert.ToBoolean(value);
                _enabledSet = true;
            }
        }

        /// <summary>
        /// The instance of the ReplicationGroup to be used.
        /// </summary>
        public ReplicationGroup InputReplicationGroup
        {
            get { return _replicationGroup; }
            set { _replicationGroup = value; }
        }

        /// <summary>
        /// The name of the Replication Group.
        /// </summary>
        public string ReplicationGroup
        {
            get
            {
                // Prefers the resolved group's own name, so a case-insensitive match reports the
                // stored casing: input "sales" that matched group "Sales" returns "Sales". With no
                // match, the raw input is returned.
                if (_replicationGroup != null)
                {
                    return _replicationGroup.Name;
                }
                return _replicationGroupName;
            }
            set
            {
                // Resolves only while no group object is held. If InputReplicationGroup was
                // assigned first, a later name is ignored completely and _replicationGroupName is
                // not updated either.
                if (_replicationGroup == null)
                {
                    foreach (ReplicationGroup grp in PublishServer.ReplicationGroups)
                    {
                        // The comparison lowers both names, so matching ignores case; the loop
                        // stops at the first group that matches.
                        if (grp.Name.ToLower().Equals(value.ToLower()))
                        {
                            _replicationGroup = grp;
                            break;
                        }
                    }
                    // The name is kept even when no group matched, so Execute's final group check
                    // can quote it in its error message.
                    _replicationGroupName = value; 
                }
            }
        }

        /// <summary>
        /// The maximum number of events used in a package.
        /// </summary>
        public int MaxEventCount
        {
            get { return _maxEventCount; }
            // Any int is stored here without a range check; Execute converts it to short when it
            // copies it to the family.
            set { _maxEventCount = Convert.ToInt32(value); _maxEventCountSet = true; }
        }

        #endregion

        #region Methods

        public override void Execute()
        {
            // When isValidEdtion is false the job returns without doing anything or writing any
            // message.
            if (isValidEdtion)
            {
                base.Execute();
                if (string.IsNullOrEmpty(MapFamily))
                {
                    throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_REQUIRED"));
                }
                if (!_mapTypeSet)
                {
                    throw new Exception("Map Type parameter is mandatory.");
                }
                IEntity target = null;
                IReplicationMapFamily fam = null;
                // Enum.Parse ignores case, so "folder" and "Folder" both give Folder. An unknown
                // type name throws ArgumentException here, before the licence check runs.
                ReplicationMap.ReplicationMapType xMapType = (ReplicationMap.ReplicationMapType)Enum.Parse(typeof(ReplicationMap.ReplicationMapType), Type, true);
                // Without the database hooks license feature, only Folder families are
                // allowed.
                if (!((Common.LorvevexLicense)Replicator.License).IsEnabledFeature(Common.LicenseFeatureType.AllowDatabaseHooksMode) && xMapType != ReplicationMap.ReplicationMapType.Folder)
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_MAP_FAMILY_TYPE_NOT_SUPPORTED_NO_HOOKS"));
                }
                switch (xMapType)
                {
                    case ReplicationMap.ReplicationMapType.WebApplication:
                        try
                        {
                            Uri xMapUri = new Uri(_url);
                            Uri xUri = new Uri(PublishServer.Url);
                            if (!xMapUri.AbsolutePath.Equals(xUri.AbsolutePath))
                            {
                                throw new ReplicatorException("Web Application Map Families can only be created at the root Url.");
                            }
                            target = PublishServer.Entity;
                        }
                        catch (ReplicatorException replicatorExc)
                        {
                            // The ReplicatorException is rethrown as a plain Exception that keeps
                            // only its message.
                            throw new Exception(replicatorExc.Message);
                        }
                        break;
                    case ReplicationMap.ReplicationMapType.SiteCollection:
                        try
                        {
                            // The bare catch turns any failure while reading Site.Entity into one
                            // fixed message, and the underlying detail is lost.
                            target = Site.Entity;
                        }
                        catch
                        {
                            throw new Exception("No Site Collection found at the provided Url.");
                        }
                        break;
                    case ReplicationMap.ReplicationMapType.WebSite:
                        try
                        {
                            target = Web.Entity;
                        }
                        catch
                        {
                            throw new Exception("No Web Site found at the provided Url.");
                        }
                        break;
                    case ReplicationMap.ReplicationMapType.List:
                        try
                        {
                            // List and Folder targets are fetched by Url through the server
                            // connection. Any failure is reported as "not found".
                            target = PublishServer.Connection.FetchEntityByURL(null, Url, LogicalContainerType.List, true);
                        }
                        catch
                        {
                            throw new Exception("No List found at the provided Url.");
                        }
                        break;
                    case ReplicationMap.ReplicationMapType.Folder:
                        try
                        {
                            target = PublishServer.Connection.FetchEntityByURL(null, Url, LogicalContainerType.Folder, true);
                        }
                        catch
                        {
                            throw new Exception("No Folder found at the provided Url.");
                        }
                        break;
                    default:
                        throw new Exception("Invalid Type specified.");
                }

                // The family is added to the collection before the group checks. Update(false) is
                // reached only when those checks pass.
                fam = PublishServer.AllReplicationMapFamilies.Add(target);
                fam.Name = MapFamily;

                if (_enabledSet)
                {
                    fam.Enabled = _enabled;
                }

                // A value outside the short range throws an OverflowException.
                fam.MaxEventCount = Convert.ToInt16(MaxEventCount);
                // When no group was named or resolved, the server's default group is used.
                // Assigning InputReplicationGroup sets _replicationGroup, which is copied to the
                // family next.
                if (String.IsNullOrEmpty(this.ReplicationGroup))
                {
                    if (PublishServer.ReplicationGroups.DefaultReplicationGroup != null)
                    {
                        InputReplicationGroup = PublishServer.ReplicationGroups.DefaultReplicationGroup;
                    }
                    else
                    {
                        throw new Exception("There is no Default Replication Group. Replication Group parameter is mandatory");
                    }
                }
                fam.ReplicationGroup = _replicationGroup;
                // For example, -ReplicationGroup "Missing" leaves _replicationGroup null, so this
                // check fails with "Replication Group, Missing, could not be found."
                if (fam.ReplicationGroup == null || !fam.ReplicationGroup.Name.Equals(this.ReplicationGroup))
                {
                    throw new Exception(String.Format("Replication Group, {0}, could not be found.", this.ReplicationGroup));
                }
                try
                {
                    (fam as ReplicationMapFamily).Update(false);
                    // Only an explicit -Enabled True updates the root map here; this tests the
                    // parsed flag, not fam.Enabled.
                    if (_enabled)
                    {
                        ReplicationMap cache = (ReplicationMap)fam.RootReplicationMap;
                        cache.Update();
                    }
                    Output.WriteVerbose("Map Family added.");
                    LogicalContainerType cType;
                    // The owner's container type is sent to telemetry; None is used when the
                    // family has no owner.
                    if ((fam as Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily).MapFamilyOwner != null)
                    {
                        cType = (fam as ReplicationMapFamily).MapFamilyOwner.LogicalContainerType;
                    }
                    else
                    {
                        cType = LogicalContainerType.None;
                    }
                    Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_MapFamilyAdded(fam.Enabled, cType.ToString(), fam.Classification.Name, fam.ScheduleType.ToString());
                }
                catch (ReplicatorException repExc)
                {
                    // Save and telemetry failures are rethrown as plain Exceptions that keep only
                    // the message.
                    throw new Exception(repExc.Message);
                }
            }
        }
        #endregion
    }
}
