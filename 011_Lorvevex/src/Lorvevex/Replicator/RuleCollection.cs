/*
 * Holds the ordered rules attached to a replication map, or every rule of a publish server, as
 * Rule objects built over rows of a typed rules dataset that RulesDAL loads and saveState writes
 * back. New rules come from internalAdd, which fills a detached row with defaults or a source
 * rule's values and gives it a fresh id; addObject then appends the rule to the in-memory list.
 * ReorderRules renumbers the stored rules around one moved rule. ProcessRules tests this
 * collection's rules, then those inherited from the inheritance map and from ancestor maps,
 * against an event and runs the actions of matching rules until one asks to stop. Copy, CopyTo and
 * ImportSettings rebuild or share contents from another collection or from XML.
 */
using System;
using System.Collections;
using System.Data;

using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Fields marked NonSerialized come back null or empty after deserialization, which is why
    /// saveState checks _dsRules for null and internalAdd tolerates a null publish server.
    /// </summary>
    [Serializable]
    [ExportSettings( XMLFriendlyName = "Rules" )]
	public class RuleCollection : DatabaseCollection
	{
        /// <summary>
        /// Typed dataset whose Rules table backs both loadArray and saveState; retrieveRowsFromDB
        /// and saveState replace the whole instance rather than merging into it.
        /// </summary>
        [NonSerialized]
        RulesDS _dsRules;

        [NonSerialized]
        PublishServer _publishServer;
        /// <summary>
        /// Chooses which rules retrieveRowsFromDB asks for and which parent rule set (outbound or
        /// inbound) the inheritance properties read; it is set only by the five-argument
        /// constructor.
        /// </summary>
        Rule.ProcessLocation _processLocation;
        /// <summary>
        /// Set only by the four-argument constructor; it makes retrieveRowsFromDB load every rule
        /// of the publish server and schedule job instead of one map's rules for one location.
        /// </summary>
        bool _getAllRules;

        /// <summary>
        /// Cache for the localFamilyId property, filled lazily from the parent map.
        /// </summary>
        [NonSerialized]
        Guid _localFamilyId = Guid.Empty;

        #region ctors

        /// <summary>
        /// Builds a detached collection used as a scratch list by ProcessRules, Copy targets and
        /// the inheritance properties; it has no publish server, database or parent.
        /// </summary>
        internal RuleCollection()
        {
            _dsRules = new RulesDS();
            // Held in memory only: there is no owner or database to refresh it from.
            markRefreshed();
        }

        /// <summary>
        /// Loads only the rules of the parent map for one process location.
        /// </summary>
        internal RuleCollection( Replicator Replicator, PublishServer PublishServer, Rule.ProcessLocation ProcessLocation, Utilities.Databases.ReplicatorDatabase Database, BaseObject ParentObject )
            : base( Replicator, Database, ParentObject )
		{
            _publishServer = PublishServer;
            _processLocation = ProcessLocation;

            _dsRules = new RulesDS();
		}

        /// <summary>
        /// Loads every rule of the publish server for the parent's schedule job, with no location
        /// filter.
        /// </summary>
        internal RuleCollection( Replicator Replicator, PublishServer PublishServer, Utilities.Databases.ReplicatorDatabase Database, BaseObject ParentObject )
            : base( Replicator, Database, ParentObject )
        {
            _publishServer = PublishServer;
            _getAllRules = true;

            _dsRules = new RulesDS();
        }
        #endregion ctors

        protected PublishServer PublishServer
        {
            get { return _publishServer; }
        }

        #region Database Only Methods
        //these methods inherit from DatabaseCollection.  These methods are for retrieving objects that are 'owned' by the database
        //ie, source filters and target filters, but not source filter items and target filter items

        protected override ICollection createCollectionContainer()
        {
            // An ArrayList is used so addObject and the indexer can cast the container to IList
            // and keep insertion order.
            return new ArrayList();
        }

        protected override void retrieveRowsFromDB()
        {
            RulesDAL dbRCol = new RulesDAL( this.Replicator, this.ReplicatorDatabase );
            using( dbRCol )
            {
                // The parent must implement IEntity or this cast throws; its EntityId is passed to
                // the DAL as the schedule job id in both branches.
                Guid scheduleJobID = ( (IEntity)_ParentObject ).EntityId;
                if( _getAllRules )
                {
                    _dsRules = dbRCol.GetAllRules( this.PublishServer.ID, scheduleJobID );
                }
                else
                {
                    _dsRules = dbRCol.GetAllRulesForAReplicationMap( this.PublishServer.ID, localFamilyId, scheduleJobID, _processLocation );
                }
            }
        }

        /// <summary>
        /// Wraps each dataset row in a Rule and gives it this collection's owner map before
        /// appending it, so rule order follows the row order the DAL returned.
        /// </summary>
        internal override void loadArray()
        {
            base.loadArray();

            foreach( RulesDS.RulesRow row in _dsRules.Rules )
            {
                Rule newR = new Rule( this, row, false );
                newR.RuleOwner = RuleOwner;
                this.addObject( newR );
            }
        }

        /// <summary>
        /// Appends without any duplicate or ownership check; CopyTo relies on this to place the
        /// same Rule instance in several collections.
        /// </summary>
        internal override void addObject( BaseObject Object )
        {
            IList list = (IList) collectionContainer;
            list.Add( Object );
        }
        /// <summary>
        /// Takes the order of the last rule in the list, not the highest one, and adds one; for
        /// example, rules ordered 1, 2, 4 yield 5, and an empty collection yields 1.
        /// </summary>
        private int getNextOrderNumber()
        {
            int returnValue = 1;
            if( this != null && this.Count > 0 )
            {
                Rule lastRule = this[ this.Count - 1 ];
                returnValue = lastRule.RuleOrder + 1;
            }

            return returnValue;
        }

        /// <summary>
        /// This method will reorder all the rules for the specified rule.  If the rule is to be at a position in use, it will
        /// increase the rules after it properly for an easier, smoother reordering.  This method will not be called if 
        /// the item is at its old position.  This will cause excessive amounts of reordering.
        /// </summary>
        /// <param name="RuleModified"></param>
        public void ReorderRules( Rule RuleModified )
        {
            if( this != null && this.Count > 0 )
            {
                int newOrder = RuleModified.RuleOrder;
                int incrementAmount = 1;
                bool isDuplicateExisting = false;

                // A fresh collection is loaded for the moved rule's process location, so rules are
                // renumbered against stored data rather than against this in-memory list.
                RuleCollection Col = new RuleCollection( this.Replicator, this.PublishServer, RuleModified.RuleProcessLocation, this.ReplicatorDatabase, this._ParentObject );

                for( int i = 0; i < Col.Count; i++ )
                {
                    bool doProcess = true;
                    // incrementAmount starts as the 1-based position i + 1 and is the order the
                    // current rule should end up with.
                    incrementAmount = i + 1;
                    Rule rule = Col[ i ];
                    Rule nextRule = null;
                    if( i + 1 < Col.Count )
                    {
                        nextRule = Col[ i + 1 ];
                    }
                    // Two neighbours with the same order mark the sequence as needing renumbering.
                    // For example, if Col lists orders 1, 2, 2, 3 with the moved rule first of the
                    // pair, the other rule is set to 2 here and then to 3 further on, giving 1, 2
                    // (moved), 3, 4.
                    if( nextRule != null && rule.RuleOrder == nextRule.RuleOrder )
                    {
                        isDuplicateExisting = true;
                        if( rule.RuleID == RuleModified.RuleID )
                        {
                            nextRule.RuleOrder = incrementAmount;
                            nextRule.ReorderRules = false;
                            nextRule.Update();
                            doProcess = false;
                        }
                        else if( rule.RuleOrder <= incrementAmount )
                        {
                            // When the moved rule comes second of the pair, the earlier rule is
                            // pushed one past its position. For orders 1, 2, 2 (moved), 3 this
                            // gives 1, 3, 2 (moved), 4.
                            incrementAmount++;
                        }
                    }
                    // Any rule whose order does not equal its position also turns on renumbering,
                    // and the flag stays on for every later rule.
                    if( rule.RuleOrder != i + 1 )
                    {
                        isDuplicateExisting = true;
                    }
                    // The moved rule itself is never rewritten, and no rule is given the moved
                    // rule's order, so the moved rule keeps the position the caller chose.
                    if( isDuplicateExisting && doProcess && rule.RuleID != RuleModified.RuleID && incrementAmount != RuleModified.RuleOrder )
                    {
                        rule.RuleOrder = incrementAmount;
                        rule.ReorderRules = false;
                        rule.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Rule over a new row but does not add it to the list; AddCopy and Copy2 do that
        /// afterwards.
        /// </summary>
        protected Rule internalAdd( Rule Rule )
		{
			RulesDS.RulesRow row = _dsRules.Rules.NewRulesRow();
			// A null source yields a disabled, outbound, global rule with skip action and the next
			// free order number.
			if( Rule == null )
			{
				row.Name = string.Empty;
				row.Description = string.Empty;
                row.ItemType = (short)Rule.RuleType.Any;
				row.ProcessLocation = (short)Rule.ProcessLocation.Outbound;
				row.Enabled = false;
				row.CheckPreviousVersion = false;
                row.Action = (short)Lorvevex.Replicator.Rules.Actions.RuleActions.Skip;
                row.ServerFilter = (short)Rule.ServerFilterType.All;
                row.SelectedServers = string.Empty;
                row.Scope = (short)Rule.RuleScope.Global;
                row.Mode = (short)Rule.RuleMode.Both;
         	    row.RuleOrder = this.getNextOrderNumber();
			}
			else
			{
				row.Name = Rule.Name;
				row.Description = Rule.Description;
                row.ItemType = (short)Rule.RuleItemType;
                row.ProcessLocation = (short)Rule.RuleProcessLocation;
				row.Enabled = Rule.Enabled;
				row.CheckPreviousVersion = Rule.CheckPreviousVersion;
				row.Action = (short)Rule.Action;
                row.ServerFilter = (short)Rule.ServerFilter;
                row.SelectedServers = Rule.selectedServersString;
                row.Scope = (short)Rule.Scope;
                row.Mode = (short)Rule.Mode;
				// A copied rule keeps its source's order, so copies can share order numbers with
				// existing rules until ReorderRules runs.
				row.RuleOrder = Rule.RuleOrder;
			}
            // Without a publish server or owner map the row gets empty ids rather than failing.
            if( this.PublishServer != null )
            {
                row.VirtualServerId = this.PublishServer.ID;
            }
            else
            {
                row.VirtualServerId = Guid.Empty;
            }
			if( this.RuleOwner != null )
			{
				row.OwnerID = this.RuleOwner.ID;
			}
			else
			{
				row.OwnerID = Guid.Empty;
			}
            row.LocalFamilyId = localFamilyId;
			// Each new rule gets a new id, even when copied from an existing rule.
			row.RuleID = Guid.NewGuid();

			//clone the object to the private data...
			Rule rule = new Rule( this, row, true );
			rule.RuleOwner = this.RuleOwner;

			return rule;
		}

        internal override DataRow createNewRow()
        {
            return _dsRules.Rules.NewRulesRow();
        }

        internal override DataTable Table
        {
            get { return _dsRules.Rules; }
        }

        //need to do a copy here for web servers between different databases...for other objects it won't matter...
        protected int Copy2( Rule value )
        {
            // Starts from a default rule, so order number, scope, mode and server filter stay at
            // their defaults; only the listed fields come from the source, and its conditions and
            // actions are not copied.
            Rule newR = this.internalAdd( null );
            newR.Name = value.Name;
            newR.Description = value.Description;
            newR.Enabled = value.Enabled;
            newR.RuleItemType = value.RuleItemType;
            newR.RuleProcessLocation = value.RuleProcessLocation;
            newR.RuleOwner = value.RuleOwner;
            newR.CheckPreviousVersion = value.CheckPreviousVersion;
            newR.Action = value.Action;

            // Returns the list index where the new rule was placed.
            return ( ( IList ) collectionContainer ).Add( newR );
        }

        public Rule Add()
        {
            // Adds a default rule at the next order number.
            return AddCopy( null );
        }

        public Rule AddCopy( Rule Rule )
        {
            Rule rule = this.internalAdd( Rule );
            if( Rule != null )
            {
                // Conditions and actions are copied into the new rule's own collections; a null
                // source gets none.
                Rule.Conditions.CopyTo( rule.Conditions );
                Rule.Actions.CopyTo( rule.Actions );
            }
            this.addObject( rule );
            return rule;
        }

        internal override void saveState()
        {
            // Writes pending row changes through the DAL only when updates are allowed and the
            // dataset exists, for example not after deserialization.
            if( this.IsUpdateOK && ( _dsRules != null ) )
            {
                RulesDAL rulesDAL = new RulesDAL( this.Replicator, this.ReplicatorDatabase );
                bool gotOrphanedSQLError = false;
                using( rulesDAL )
                {
                    // The DAL returns the dataset to keep; the old instance is discarded.
                    _dsRules = rulesDAL.UpdateRules( _dsRules, out gotOrphanedSQLError );
                }
                // When the DAL reports an orphaned-row error, every rule in the list is asked to
                // handle its row errors.
                if( gotOrphanedSQLError )
                {
                    foreach( Rule rule in collectionContainer )
                    {
                        rule.HandlerRowErrors( true );
                    }
                }
            }
            // The base save runs whether or not the DAL was called.
            base.saveState();
        }

        /// <summary>
        /// Lazily casts the parent to ReplicationMap. If the cast throws, the error is swallowed
        /// and null is returned, and the cast is tried again on every later read.
        /// </summary>
        public ReplicationMap RuleOwner
        {
            get
            {
                if( _ruleOwner == null )
                {
                    try
                    {
                        _ruleOwner = (ReplicationMap)_ParentObject;
                    }
                    catch
                    {
                    }
                }
                return _ruleOwner;
            }
        }
        ReplicationMap _ruleOwner;
        /// <summary>
        /// Reads the id from the parent map the first time a non-empty value is available, and
        /// keeps returning the cached value afterwards; a parent that is not a ReplicationMap
        /// leaves the field unchanged.
        /// </summary>
        protected Guid localFamilyId
        {
            get
            {
                if( _localFamilyId == Guid.Empty && _ParentObject is ReplicationMap )
                {
                    _localFamilyId = ( (ReplicationMap)_ParentObject ).LocalFamilyId;
                }
                return _localFamilyId;
            }
        }

        /// <summary>
        /// Gets the specified <see cref="Rule"/> by ID
        /// </summary>
        /// <param name="RuleID">The ID of the specified Rule</param>
        /// <returns>The specified <see cref="Rule"/></returns>
        /// <exception cref="ReplicatorException">The rule with the specified ID is not found in this collection</exception>
        public Rule GetRuleByID( Guid RuleID )
        {
            // Linear search in list order; the first rule with a matching id is returned.
            foreach( Rule r in this )
            {
                if( r.RuleID == RuleID )
                {
                    return r;
                }
            }
            // The message names the parent entity and the publish server URL, so both must be set
            // when the id is not found.
            throw new ReplicatorException( ResourceText.GetString( "RULE_NOT_FOUND", RuleID, ( (IEntity)_ParentObject ).EntityName, this.PublishServer.Url ), false, false );
        }

        /// <summary>
        /// Read-only access in list order; an out-of-range index throws from the underlying list.
        /// </summary>
        public Rule this[ int index ]
        {
            get
            {
                return (Rule)( (IList)collectionContainer )[ index ];
            }
        }

        /// <summary>
        /// Cached ancestor-map rules, rebuilt lazily after the collection is reloaded.
        /// </summary>
        [NonSerialized]
        RuleCollection _inheritedNodeRules;

        /// <summary>
        /// This method will return all the rules from a hiearchial piont of view.  
        /// </summary>
        /// <remarks>
        /// This value is non-serialized, so don't top call this internally to a collection.  This collection gets set on demand,
        /// and should recreate after a collection is reloaded.
        /// </remarks>
        public RuleCollection InheritedNodesRules
        {
            get
            {
                // Built once per instance: the direct parent map's rules for this collection's
                // process location are added first, then that parent's own inherited node rules,
                // so the result walks up to the root map. The same Rule objects are shared, not
                // cloned.
                if( _inheritedNodeRules == null )
                {
                    ReplicationMap rMap = this.RuleOwner;
                    // The parameterless constructor marks the collection refreshed, so this list
                    // is never loaded from the database.
                    _inheritedNodeRules = new RuleCollection();

                    if( rMap != null )
                    {
                        RuleCollection parentRules = null;
                        if( rMap.ParentReplicationMap != null )
                        {
                            // A location other than outbound or inbound leaves parentRules null
                            // and the result empty.
                            switch( _processLocation )
                            {
                                case Rule.ProcessLocation.Outbound:
                                    parentRules = rMap.ParentReplicationMap.OutboundRules;
                                    break;
                                case Rule.ProcessLocation.Inbound:
                                    parentRules = rMap.ParentReplicationMap.InboundRules;
                                    break;
                            }
                        }
                        if( parentRules != null )
                        {
                            parentRules.CopyTo( _inheritedNodeRules );
                            // The recursion stops at a map with no parent, whose inherited list is
                            // empty.
                            if( parentRules.InheritedNodesRules != null )
                            {
                                parentRules.InheritedNodesRules.CopyTo( _inheritedNodeRules );
                            }
                        }
                    }
                }
                return _inheritedNodeRules;
            }
        }

        [NonSerialized]
        RuleCollection _inheritedRules;

        /// <summary>
        /// returns the collection of the rules that should be inherited.
        /// </summary>
        /// <remarks>This value will be nulled when the collection is released, so record accordingly!!!</remarks>
        public RuleCollection InheritedRules
        {
            get
            {
                // Filled only for a non-root map that inherits parent settings; rules come from
                // its inheritance map for the same process location, followed by that map's own
                // inherited rules.
                if( _inheritedRules == null )
                {
                    _inheritedRules = new RuleCollection();
                    if( this.RuleOwner != null )
                    {
                        ReplicationMap rMap = (ReplicationMap)_ParentObject;
                        // Root maps and maps that do not inherit get an empty collection, not
                        // null.
                        if( !rMap.IsRootMap && rMap.InheritParentSettings )
                        {
                            RuleCollection col = null;
                            switch( _processLocation )
                            {
                                case Rule.ProcessLocation.Outbound:
                                    col = rMap.InheritanceReplicationMap.OutboundRules;
                                    break;
                                case Rule.ProcessLocation.Inbound:
                                    col = rMap.InheritanceReplicationMap.InboundRules;
                                    break;
                            }
                            col.CopyTo( _inheritedRules );
                            // Recursing through col.InheritedRules collects the whole inheritance
                            // chain, nearest map first.
                            if( col.InheritedRules != null )
                            {
                                col.InheritedRules.CopyTo( _inheritedRules );
                            }
                        }
                    }
                }
                return _inheritedRules;
            }
        }
        #endregion Database Only Methods

        #region Methods used in Rule Processing Decision Trees
        //this method is the master for eventHandlerControl.  
        public bool ProcessRules( Event SharePointEvent, Rule.ProcessLocation ProcessLocation )
        {
            if( GeneralSettings.TraceInfo )
            {
                GeneralSettings.TraceExecution( "Rules", "Start - RuleCollection::ProcessRules" );
                GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "ProcessLocation=" + ProcessLocation.ToString(), string.Empty, string.Empty );
            }

			bool isProcessRule = false;
            // Rules are evaluated in this order: the map's own rules, then inherited rules, then
            // ancestor node rules. A stop request from an earlier rule therefore prevents any
            // inherited rule from running.
            RuleCollection allRules = new RuleCollection();
            this.CopyTo( allRules );
            if( this.InheritedRules != null && this.InheritedRules.Count > 0 )
            {
                this.InheritedRules.CopyTo( allRules );
            }
            if( this.InheritedNodesRules != null && this.InheritedNodesRules.Count > 0 )
            {
                this.InheritedNodesRules.CopyTo( allRules );
            }

            if( allRules.Count > 0 && !isProcessRule )
            {
                if( GeneralSettings.TraceInfo )
                {
                    GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "rule.Count=" + allRules.Count.ToString(), string.Empty, string.Empty );
                }

                foreach( Rule rule in allRules )
                {
                    try
                    {
                        // A failure while resetting a rule's state is only logged, and the rule is
                        // still considered.
                        rule.resetState();
                    }
                    catch( Exception ex )
                    {
                        ReplicatorException.LogWarningException( ex );
                    }

                    if( GeneralSettings.TraceInfo )
                    {
                        GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "rule.Mode=" + rule.Mode.ToString(), string.Empty, string.Empty );
                        GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "rule.Name=" + rule.Name, string.Empty, string.Empty );
                        GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "SharePointEvent.ForceAdd=" + SharePointEvent.ForceAdd.ToString(), string.Empty, string.Empty );
                    }

                    // Mode selects by event kind: Both always applies, Queue only when the event
                    // has ForceAdd set, Capture only when it does not; a disabled rule is then
                    // dropped.
                    bool processRule = false;
                    if( rule.Mode == Rule.RuleMode.Both )
                    {
                        processRule = true;
                    }
                    else if( rule.Mode == Rule.RuleMode.Queue && SharePointEvent.ForceAdd )
                    {
                        processRule = true;
                    }
                    else if( rule.Mode == Rule.RuleMode.Capture && !SharePointEvent.ForceAdd )
                    {
                        processRule = true;
                    }
                    if( processRule )
                    {
                        processRule = rule.Enabled;
                    }

                    if( GeneralSettings.TraceInfo )
                    {
                        GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "processRule=" + processRule.ToString(), string.Empty, string.Empty );
                    }

                    if( processRule )
                    {
                        // A rule for another process location does not match, so its actions are
                        // not run; the returned result keeps the last tested match.
                        bool ruleMatch = false;
                        if( rule.RuleProcessLocation == ProcessLocation )
                        {
                            try
                            {
                                // A rule with no conditions matches every event; an error while
                                // testing is logged and the rule does not match.
                                if( rule.Conditions.Count == 0 )
                                {
                                    ruleMatch = true;
                                }
                                else
                                {
                                    // The rule's own CheckPreviousVersion flag decides whether the
                                    // test also looks at the previous version.
                                    ruleMatch = rule.TestRule( SharePointEvent, rule.CheckPreviousVersion );
                                }
                                // Each tested rule overwrites the result. For example, if rule A
                                // matches without stopping and a later rule B is tested and fails,
                                // the method returns false. A test that throws leaves the previous
                                // value in place.
                                isProcessRule = ruleMatch;
                            }
                            catch( Exception ex )
                            {
                                ReplicatorException.LogWarningException( ex );
                            }
                        }

                        if( GeneralSettings.TraceInfo )
                        {
                            GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "ruleMatch=" + ruleMatch.ToString(), string.Empty, string.Empty );
                        }

                        if( ruleMatch )
                        {
                            SPPublishServer sPPublishServer = null;
                            Site sourceSite = null;
                            Web sourceWeb = null;
                            ReplicatorListEntity sourceList = null;
                            ReplicatorListItemEntity sourceListItem = null;

                            if( rule.Actions == null || rule.Actions.Count == 0 )
                            {
                                IRuleAction action = null;
                                switch( rule.Action )
                                {
                                    case RuleActions.Skip:
                                        action = new RuleActionSkipEvent();
                                        break;
                                    case RuleActions.SkipAndDelete:
                                        action = new RuleActionDeleteRemote();
                                        break;
                                }
                            }

                            // This cast is outside any try block, so an event whose publish server
                            // is not an SPPublishServer throws out of ProcessRules.
                            sPPublishServer = (SPPublishServer)SharePointEvent.PublishServer;

                            // The source entities start as null and are filled by the helper for
                            // the rule's direction before being handed to the rule's actions.
                            if( rule.RuleProcessLocation == Rule.ProcessLocation.Inbound )
                            {
                                setInboundRuleInformation( SharePointEvent, ref sourceSite, ref sourceWeb, ref sourceList, ref sourceListItem );
                            }
                            else
                            {
                                setOutboundRuleInformation( SharePointEvent, ref sourceSite, ref sourceWeb, ref sourceList, ref sourceListItem );
                            }

                            bool stopRuleProcessing = false;
                            // The rule's actions report whether processing should stop; true ends
                            // the loop, so no later rule is examined.
                            stopRuleProcessing = rule.ExecuteRuleActions( sPPublishServer, (ReplicatorSiteEntity)sourceSite, (ReplicatorWebEntity)sourceWeb, sourceList, sourceListItem, SharePointEvent );

                            if( GeneralSettings.TraceInfo )
                            {
                                GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "stopRuleProcessing=" + stopRuleProcessing.ToString(), string.Empty, string.Empty );
                            }

                            if( stopRuleProcessing )
                            {
                                break;
                            }
                        }
                    }
                }
            }

            if( GeneralSettings.TraceInfo )
            {
                GeneralSettings.TraceExecution( "Rules", "RuleCollection::ProcessRules", "ruleMatch=" + isProcessRule.ToString(), string.Empty, string.Empty );
                GeneralSettings.TraceExecution( "Rules", "End - RuleCollection::ProcessRules" );
            }

			return isProcessRule;
		}

        /// <summary>
        /// Only clears the list item; site, web and list stay null as the caller passed them.
        /// </summary>
        private void setInboundRuleInformation( Event SharePointEvent, ref Site site, ref Web web, ref ReplicatorListEntity list, ref ReplicatorListItemEntity listItem )
        {
            try
            {
                listItem = null;
            }
            catch
            { }
        }

        /// <summary>
        /// Each property is read in its own try block, so one failing read leaves only that value
        /// null while the others are still filled.
        /// </summary>
        private void setOutboundRuleInformation( Event SharePointEvent, ref Site site, ref Web web, ref ReplicatorListEntity list, ref ReplicatorListItemEntity listItem )
        {
            try
            {
                site = SharePointEvent.SourceSite;
            }
            catch
            { }
            try
            {
                web = SharePointEvent.SourceWeb;
            }
            catch
            { }
            try
            {
                list = SharePointEvent.SourceList;
            }
            catch
            { }
            try
            {
                // A list item is supplied only for list item events, taken from the event's source
                // list item version.
                if( SharePointEvent is ListItemEvent )
                {
                    ListItemEvent newEvent = (ListItemEvent)SharePointEvent;
                    listItem = newEvent.SourceListItemVersion;
                }
            }
            catch
            { }
        }
        #endregion Methods

        #region Copy Service
        /// <summary>
        /// Replaces this collection's rules with a filtered copy of another collection; rules of
        /// other scopes already here are kept.
        /// </summary>
        public void Copy( RuleCollection RulesToCopy, bool AllServersFilter, bool GlobalRulesOnly )
        {
            //step 1: clear the existing.
            foreach( Rule existingRule in this )
            {
                // Only rules whose scope equals the enum's default value are deleted and removed.
                if( existingRule.Scope == default( Rule.RuleScope ) )
                {
					existingRule.deleteInternal();
					base.Remove( existingRule );
                }
            }
            //step 2: copy the new into this collection
            if( RulesToCopy != null )
            {
                foreach( Rule rule in RulesToCopy )
                {
                    // With AllServersFilter set, only rules whose server filter is All are copied;
                    // otherwise the server filter is ignored.
                    if( AllServersFilter == false || rule.ServerFilter == Rule.ServerFilterType.All )
                    {
                        // With GlobalRulesOnly set, only global-scope rules are copied.
                        bool addRule = ( GlobalRulesOnly == false || rule.Scope == Rule.RuleScope.Global );
                        if( addRule )
                        {
                            // A rule that fails to copy is skipped silently and the loop continues
                            // with the next.
                            try
                            {
                                Rule newRule = this.AddCopy( rule );
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
        #endregion Copy Service

        #region Service Support for BulkRuleCollection
        /// <summary>
        /// Appends references to this collection's rules onto the target without clearing it first;
        /// a rule that fails to add is skipped.
        /// </summary>
        public void CopyTo( RuleCollection NewCollection )
        {
            foreach( Rule rule in this )
            {
                try
                {
                    NewCollection.addObject( rule );
                }
                catch { }
            }
        }
        #endregion Service Support for BulkRuleCollection

        #region Management Interface Methods

        public override void ImportSettings( System.Xml.XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, System.Collections.Hashtable ImportSettings )
        {
            // The collection is emptied before importing, so the XML fully replaces the current
            // rules.
            Clear();
            base.ImportSettings( xmlNS, Node, ImportSettings );

            if( Node != null )
            {
                // Every child node creates a default rule at the next order number, and that rule
                // then reads its own settings from the node.
                foreach( System.Xml.XmlNode nodeRule in Node.ChildNodes )
                {
                    Rule rule = Add();
                    rule.ImportSettings( xmlNS, nodeRule, ImportSettings );
                }
            }
        }
        #endregion Management Interface Methods
    }
}
