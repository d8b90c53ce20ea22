/*
 * Replicates the set of active SharePoint features from a source site collection or web onto its
 * destination counterpart. UpdateEntity compares the feature lists carried by a FeaturesEntity
 * with what is active on the destination. It activates missing features with their dependencies
 * first, deactivates extra ones, and turns any failures into a single warning. LockEntity
 * registers locks with OperationHost for the parent site or web and its navigation, and for a
 * fixed set of root-web lists when a publishing feature id is present. CascadeEntity locks the
 * parent and queues a follow-up site event. checkIncludeFeature is the shared filter that every
 * activation, deactivation and removal decision passes through.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Brabefen.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;

using Brabefen.EntityOperations.SOM.LookAndFeel;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// The Class FeatureOperations.
    /// </summary>
    public class FeatureOperations : OperationBase
    {
        /// <summary>
        /// These ten list titles are passed by LockFeature to OperationHost.LockEntity as item keys
        /// on the root web, once for list-add events and once for list-update events.
        /// </summary>
        private const string STYLE_LIBRARY_LIST_NAME = "Style Library";
        private const string MASTER_PAGE_LIBRARY_LIST_NAME = "Master Page Gallery";
        private const string CACHE_PROFILES_LIST_NAME = "Cache Profiles";
        private const string QUICK_DEPLOY_ITEMS_LIST_NAME = "Quick Deploy Items";
        private const string WORKFLOW_TASKS_LIST_NAME = "Workflow Tasks";
        private const string SITE_COLLECTION_DOCUMENTS_LIST_NAME = "Site Collection Documents";
        private const string SITE_COLLECTION_IMAGES_LIST_NAME = "Site Collection Images";
        private const string LONG_RUNNING_OPERATION_STATUS_LIST_NAME = "Long Running Operation Status";
        private const string NOTIFICATION_LIST_LIST_NAME = "Notification List";
        private const string CONTENT_AND_STRUCTURE_REPORTS_LIST_NAME = "Content and Structure Reports";
        /// <summary>
        /// checkIncludeFeature normally excludes hidden features, but a hidden feature whose id is
        /// listed here is still included. Entries must be upper-case hyphenated GUID text, because
        /// the lookup compares against Id.ToString().ToUpper().
        /// </summary>
        private ArrayList _forceIncludeSiteCollectionFeatures = new ArrayList() { "E374875E-06B6-11E0-B0FA-57F5DFD72085" };
        /// <summary>
        /// Static and shared by all instances. Entries are lower-case hyphenated GUID text, matched
        /// in LockEntity against each activated feature key; any match makes LockEntity call
        /// LockFeature on the site collection.
        /// </summary>
        private static ArrayList _publishFeatures = new ArrayList { "f6924d36-2fa8-4f0b-b16d-06b7250180fa", "a392da98-270b-4e85-9769-04c0fde267aa", "aebc918d-b20f-4a11-a1db-9ed84d79c87e", "89e0306d-453b-4ec5-8d68-42067cdbf98e", "d3f51be2-38a8-4e44-ba84-940d35be1566" };

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureOperations"/> class.
        /// </summary>
        public FeatureOperations()
        {
        }

        /// <summary>
        /// Finds the entity.
        /// </summary>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <returns>IEntity.</returns>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            // Set the parent entity
            NewEntity.ParentEntity = ParentEntity;
            // No lookup takes place: OldEntity is ignored, and the caller gets back the same
            // NewEntity object it passed in, now linked to the parent.
            return NewEntity;
        }

        /// <summary>
        /// Fills the entity.
        /// </summary>
        /// <param name="Entity">The entity.</param>
        /// <param name="FillLevel">The fill level.</param>
        /// <param name="EntityCustomFillLevelFlag">The entity custom fill level flag.</param>
        /// <param name="AdditionalData">The additional data.</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            FeaturesEntity _featuresEntity = (FeaturesEntity)Entity;

            // NOTE: so far there are no operations here because Solution packages have ALL the features and we can't specify only for a particular site collection/site.
        }

        /// <summary>
        /// Checks for conflict.
        /// </summary>
        /// <param name="EventId">The event id.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <param name="Entity">The entity.</param>
        /// <returns>bool.</returns>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // Always false, so no feature event is ever reported as a conflict.
            return false;
        }

        /// <summary>
        /// Locks the entity post-copy.
        /// </summary>
        /// <param name="EventId">The event id.</param>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="TargetEntity">The target entity</param>
        /// <param name="IgnoreEvent">if set to <c>true</c> [ignore event].</param>
        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            // This cast sits outside every try block, so an entity that is not a FeaturesEntity
            // throws before any lock is taken.
            FeaturesEntity _entity = (FeaturesEntity)NewEntity;
            ReplicatorSiteEntity rse = null;
            ReplicatorWebEntity rwe = null;
            // At most one of rse and rwe is set. If the parent is neither a site entity nor a web
            // entity, both stay null and the method takes no lock at all.
            if (_entity.ParentEntity is ReplicatorSiteEntity)
                rse = (ReplicatorSiteEntity)(_entity.ParentEntity);
            else if (_entity.ParentEntity is IWebEntity)
                rwe = (ReplicatorWebEntity)(_entity.ParentEntity);

            /* Site Collection Features */
            try
            {
                // The flag selects which level gets the feature scan. When it is true, only a site
                // parent is handled here; when it is false, only a web parent is. A mismatched
                // pair, such as true with a web parent, skips this block and is covered only by
                // the unconditional locks after the if/else.
                if (_entity.IncludeSiteCollectionFeatures)
                {
                    if (rse != null)
                    {
                        rse.Refresh();                        
                        // The Guid.Empty text in the web position keys a site-collection-level
                        // lock, the same convention CascadeEntity uses for a site parent. This
                        // lock is placed before the feature scan and the list locks; the same lock
                        // is requested again after the if/else.
                        OperationHost.LockEntity(EventId, rse.EntityId, System.Guid.Empty.ToString(), true, ForceAdded);
                        FeaturesToActivate(_entity, rse.GetSPSite().Features);                      
                        // LockFeature runs once for each matching key. Keys are Guids, and
                        // Guid.ToString already yields lower-case hyphenated text, so it matches
                        // the _publishFeatures entries directly.
                        foreach (DictionaryEntry entry in _entity.ActivatedFeatures)
                        {
                            //locks lists for the sharepoint publishing feature only
                            if (_publishFeatures.Contains(entry.Key.ToString().ToLower()))
                            {
                                // Again using feature id not name to allow other language support.
                                LockFeature(rse.GetSPSite());
                            }
                        }

                    }
                }
                else
                {
                    if (rwe != null)
                    {
                        rwe.Refresh();                       
                        // A web-level lock key pairs the containing site collection id with the
                        // web id, the same pair CascadeEntity builds for a web parent.
                        OperationHost.LockEntity(EventId, rwe.GetSPWeb().Site.ID, rwe.GetSPWeb().ID.ToString(), true, ForceAdded);
                        FeaturesToActivate(_entity, rwe.GetSPWeb().Features);
                    }
                }

                // These locks run whatever the flag was, so the parent site or web is locked even
                // when the branch above did nothing. Because they share the try block, an
                // exception thrown earlier in that block skips them.
                if (rse != null)
                    OperationHost.LockEntity(EventId, rse.EntityId, System.Guid.Empty.ToString(), true, ForceAdded);
                if (rwe != null)
                    OperationHost.LockEntity(EventId, rwe.GetSPWeb().Site.ID, rwe.GetSPWeb().ID.ToString(), true, ForceAdded);
            }
            catch (Exception ex)
            {
            }
            // Each of the three try blocks swallows every exception, so a failure in one stage
            // does not stop the later stages, and LockEntity never reports a failure to its
            // caller.
            try
            {
                // Added to fix the WSS3 navigate up link on the source web to the new web. 
                if (rse != null)
                {
                    // A site parent has no web entity, so a temporary ReplicatorWebEntity is built
                    // around the root web to give SiteNavigationLock something to lock.
                    ReplicatorWebEntity rwen = new ReplicatorWebEntity();
                    rwen.SetSPWeb(rse, rse.GetSPSite().RootWeb);
                    SiteNavigationOperations.SiteNavigationLock(OperationHost, rwen, true, ForceAdded);
                }
            }
            catch (Exception e)
            {

            }
            // For a web parent the existing entity is passed directly. Only one of the two
            // navigation locks can run, because rse and rwe are never both set.
            try
            {
                // Added for OOB OM with current values of the navigation
                if (rwe != null)
                    SiteNavigationOperations.SiteNavigationLock(OperationHost, rwe, true, ForceAdded);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Takes twenty locks on the root web: first the ten list titles for ListAdd, then the same
        /// ten for ListUpdate. The final argument is always true here, whatever ForceAdded value
        /// LockEntity received.
        /// </summary>
        private void LockFeature(SPSite DestinationSite)
        {

            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, STYLE_LIBRARY_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, MASTER_PAGE_LIBRARY_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, CACHE_PROFILES_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, QUICK_DEPLOY_ITEMS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, WORKFLOW_TASKS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, SITE_COLLECTION_DOCUMENTS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, SITE_COLLECTION_IMAGES_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, LONG_RUNNING_OPERATION_STATUS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, NOTIFICATION_LIST_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, DestinationSite.RootWeb.ID, CONTENT_AND_STRUCTURE_REPORTS_LIST_NAME, true, true);

            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, STYLE_LIBRARY_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, MASTER_PAGE_LIBRARY_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, CACHE_PROFILES_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, QUICK_DEPLOY_ITEMS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, WORKFLOW_TASKS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, SITE_COLLECTION_DOCUMENTS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, SITE_COLLECTION_IMAGES_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, LONG_RUNNING_OPERATION_STATUS_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, NOTIFICATION_LIST_LIST_NAME, true, true);
            OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, DestinationSite.RootWeb.ID, CONTENT_AND_STRUCTURE_REPORTS_LIST_NAME, true, true);
        }

        private void FeaturesToActivate(FeaturesEntity FeaturesEntity, SPFeatureCollection destCollection)
        {
            // Enumerates a copy of the table, because assigning into a Hashtable while enumerating
            // that same table invalidates its enumerator and throws InvalidOperationException.
            foreach (DictionaryEntry entry in new Hashtable(FeaturesEntity.ActivatedFeatures))
            {
                // Every key must be a boxed Guid, otherwise the unboxing cast throws. Inside
                // LockEntity that exception is swallowed and the rest of that try block is
                // skipped.
                Guid key = (Guid)entry.Key;

                // Only entries whose key is absent from the destination collection are written back
                // into the ActivatedFeatures table while a copy is enumerated, so the table holds each
                // key at most once and an entry is re-added only when the destination lacks that
                // feature.
                if (destCollection[key] == null)
                    FeaturesEntity.ActivatedFeatures[(Guid)entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Creates the entity.
        /// </summary>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <returns>IEntity.</returns>
        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            // Always returns null; feature activation happens in UpdateEntity instead.
            return null;
        }

        /// <summary>
        /// Updates the entity.
        /// </summary>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="TargetEntity">The target entity</param>
        /// <param name="IsNew">if set to <c>true</c> [is new].</param>
        /// <returns>IEntity.</returns>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            // Both passes always run, adds before removes, so a failed activation does not prevent
            // deactivations. Their messages are concatenated, and any non-empty text becomes one
            // ReplicatorException at Warning level, even though each individual failure was logged
            // at Error level. With no errors, the same entity object is returned.
            string errorString = string.Empty;
            FeaturesEntity _ent = (FeaturesEntity)NewEntity;
            errorString += addFeatures(_ent);
            errorString += removeFeatures(_ent);
            if (!string.IsNullOrEmpty(errorString))
            {
                throw new ReplicatorException(errorString, ReplicatorException.Level.Warning);
            }

            return _ent;
        }

        private string addFeatures(FeaturesEntity targetEntity)
        {
            string errorString = string.Empty;
            // The parent type selects the site-collection list and Site scope, or the web list and
            // Web scope. Any other parent leaves errorString empty, so nothing is activated.
            if (targetEntity.ParentEntity is ReplicatorSiteEntity)
            {
                addSiteFeatures(ref errorString, targetEntity);
            }
            else if (targetEntity.ParentEntity is IWebEntity)
            {
                addWebFeatures(ref errorString, targetEntity);
            }
            return errorString;
        }

        /// <summary>
        /// Works in two passes. The first collects, in dependency order, definitions for
        /// WebFeatureList entries not yet active on the destination web. The second activates them
        /// one by one, appending each failure message so the later features are still attempted.
        /// </summary>
        private void addWebFeatures(ref string errorString, FeaturesEntity targetEntity)
        {
            // Declared as IList but backed by a List<SPFeatureDefinition>, because
            // BuildFeatureActivationOrder takes an IList by ref.
            IList featuresToActivate = new List<SPFeatureDefinition>();

            // Filter out features that are already activated and don't defined.
            foreach (KeyValuePair<Guid, string> linkEntity in targetEntity.WebFeatureList)
            {
                // Features already active on the destination are skipped before any farm lookup,
                // so no error is reported for them even if the farm lacks their definition.
                if (((ReplicatorWebEntity)targetEntity.ParentEntity).GetSPWeb().Features[linkEntity.Key] == null)
                {
                    SPFeatureDefinition fd = SPFarm.Local.FeatureDefinitions[linkEntity.Key];
                    if (fd != null)
                    {
                        try
                        {
                            // Any exception while checking or walking dependencies is silently
                            // dropped, so that feature is neither activated nor reported.
                            if (checkIncludeFeature(fd) == true)
                            {
                                // Build Ordered feature activation list ( Farm, Web then Site.) Specify scope for order
                                BuildFeatureActivationOrder(ref featuresToActivate, fd.Id, fd.DisplayName, SPFeatureScope.Web);
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // Each message starts with a newline so that messages stack. It names the
                        // source entry as display name and id joined by a slash, for example
                        // "Name/<guid>".
                        errorString = errorString + System.Environment.NewLine + ResourceText.GetString("FEATURE_FARM_NOT_FOUND", linkEntity.Value + "/" + linkEntity.Key.ToString());
                    }
                }
            }

            // List order is activation order, so dependencies that passed the scope and include
            // filters are activated before the features that need them.
            foreach (SPFeatureDefinition fd in featuresToActivate)
            {
                if (fd != null)
                {
                    try
                    {
                        // The caught message already begins with a newline, so appending adds a
                        // blank line between entries.
                        activateWebSiteFeature(fd, targetEntity);
                    }
                    catch (Exception ex)
                    {
                        errorString = errorString + System.Environment.NewLine + ex.Message.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Activates only if the feature is still included and still inactive when this is called.
        /// A feature activated earlier in the same pass is therefore skipped rather than added
        /// twice. The parent is refreshed before Features.Add with force set to true.
        /// </summary>
        private void activateWebSiteFeature(SPFeatureDefinition FeatureDefinition, FeaturesEntity targetEntity)
        {
            try
            {
                if (checkIncludeFeature(FeatureDefinition) && ((ReplicatorWebEntity)targetEntity.ParentEntity).GetSPWeb().Features[FeatureDefinition.Id] == null)
                {
                    ((ReplicatorWebEntity)targetEntity.ParentEntity).Refresh();
                    ((ReplicatorWebEntity)targetEntity.ParentEntity).GetSPWeb().Features.Add(FeatureDefinition.Id, true);
                }
            }
            catch (Exception ex)
            {
                // On failure the localized message is written to the console and logged at Error
                // level, then rethrown with the original exception kept as the inner exception;
                // the add loops catch it and collect its message.
                string err = System.Environment.NewLine + ResourceText.GetString("FEATURE_ACTIVATION_WEB_FEATURE_FAILED", FeatureDefinition.DisplayName + "/" + FeatureDefinition.Id);
                Console.WriteLine(err);
                ReplicatorException.LogException(ex, "WEB FEATURE ACTIVATION", err, ReplicatorException.Level.Error);
                throw new ReplicatorException(err, ex, ReplicatorException.Level.Error);
            }
        }

        /// <summary>
        /// Works depth-first. A feature's dependencies are walked before the feature itself, and a
        /// definition is added only once and only when its Scope equals the requested scope.
        /// Example: web feature A depends on web feature B, which depends on site feature C. C is
        /// walked but not added, then B is added, then A, giving [B, A]. Nothing is added when
        /// there is no local farm or the id has no definition.
        /// </summary>
        private void BuildFeatureActivationOrder(ref IList featuresList, Guid FeatureId, string FeatureName, SPFeatureScope spFeatureScope)
        {
            SPFeatureDefinition spFeature = null;
            if (SPFarm.Local != null)
            {
                spFeature = SPFarm.Local.FeatureDefinitions[FeatureId];
            }
            if (spFeature != null)
            {
                // Dependencies are walked only for a feature that itself passes
                // checkIncludeFeature.
                if (spFeature.ActivationDependencies != null && spFeature.ActivationDependencies.Count > 0 && checkIncludeFeature(spFeature))
                {
                    BuildFeatureActivationOrder(spFeature.Id, ref featuresList, spFeature.ActivationDependencies, spFeatureScope);
                }
                if (!featuresList.Contains(spFeature) && spFeatureScope == spFeature.Scope && checkIncludeFeature(spFeature))
                {
                    featuresList.Add(spFeature);
                }
            }
        }

        /// <summary>
        /// Skips a dependency whose id equals the feature being expanded, so a feature that lists
        /// itself is not revisited. Dependencies are filtered by Hidden alone, not by
        /// checkIncludeFeature. A hidden dependency is therefore neither walked nor added, even
        /// when it is force-included. A dependency matched by IsBrabefenFeature can be added, but
        /// the activate methods recheck checkIncludeFeature and skip it.
        /// </summary>
        private void BuildFeatureActivationOrder(Guid ParentFeatureId, ref IList featuresList, SPFeatureDependencyCollection spFeatureDepencys, SPFeatureScope spFeatureScope)
        {
            foreach (SPFeatureDependency fe in spFeatureDepencys)
            {
                if (fe.FeatureId != ParentFeatureId)
                {
                    SPFeatureDefinition spFeature = null;
                    if (SPFarm.Local != null)
                    {
                        spFeature = SPFarm.Local.FeatureDefinitions[fe.FeatureId];
                        if (spFeature != null && !spFeature.Hidden)
                        {
                            //recursively find and add any dependencies first.
                            if (spFeature.ActivationDependencies != null && spFeature.ActivationDependencies.Count > 0)
                            {
                                BuildFeatureActivationOrder(spFeature.Id, ref featuresList, spFeature.ActivationDependencies, spFeatureScope);
                            }

                        }
                        // Each dependency is appended only after its own dependencies, so the
                        // deepest dependencies end up earliest in the list.
                        if (!featuresList.Contains(spFeature) && spFeatureScope == spFeature.Scope && !spFeature.Hidden)
                        {
                            featuresList.Add(spFeature);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the filter used by activation, deactivation, the dependency walk and
        /// featuresToRemove. It returns false for a hidden feature unless its upper-cased id is in
        /// _forceIncludeSiteCollectionFeatures, and false for any id matching a FeatureIds field.
        /// Every other feature returns true.
        /// </summary>
        public bool checkIncludeFeature(SPFeatureDefinition FeatureDefinition)
        {
            bool retVal = true;
            //Allow hidden features like the Webpart gallery used by the webpage layout editor to be migrated to support e-forms in 2010.... BUT no other hidden features.
            // so many hidden and default inheritable site collection features not allowing every feature left and right to be activated
            // Don't want Lorvevex features anymore after we add an LLC.
            if ((FeatureDefinition.Hidden && !_forceIncludeSiteCollectionFeatures.Contains(FeatureDefinition.Id.ToString().ToUpper())) || IsBrabefenFeature(FeatureDefinition.Id))
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Scans, on every call, the public static fields declared directly on FeatureIds,
        /// comparing each value's text with featureID.ToString(). The comparison is case-sensitive,
        /// so a field matches only when its text equals the lower-case hyphenated Guid format. The
        /// Type argument to GetValue is ignored for static fields.
        /// </summary>
        public static bool IsBrabefenFeature(Guid featureID)
        {
            Type t = typeof(Lorvevex.Replicator.FeatureIds);
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (fi.GetValue(t).ToString() == featureID.ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Site-collection counterpart of addWebFeatures. It reads SCFeatureList, checks
        /// GetSPSite().Features, orders with SPFeatureScope.Site, and uses the same two passes and
        /// error collection.
        /// </summary>
        private void addSiteFeatures(ref string errorString, FeaturesEntity targetEntity)
        {
            IList featuresToActivate = new List<SPFeatureDefinition>();

            // Filter out features that are already activated and don't defined.
            foreach (KeyValuePair<Guid, string> linkEntity in targetEntity.SCFeatureList)
            {
                // Already-active site features are skipped before lookup, so a missing farm
                // definition is reported only for features the destination lacks.
                if (((ReplicatorSiteEntity)targetEntity.ParentEntity).GetSPSite().Features[linkEntity.Key] == null)
                {
                    SPFeatureDefinition fd = SPFarm.Local.FeatureDefinitions[linkEntity.Key];
                    if (fd != null)
                    {
                        try
                        {
                            if (checkIncludeFeature(fd) == true)
                            {
                                // Build Ordered feature activation list ( Farm, Web then Site.) Specify scope for order
                                BuildFeatureActivationOrder(ref featuresToActivate, fd.Id, fd.DisplayName, SPFeatureScope.Site);
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        errorString = errorString + System.Environment.NewLine + ResourceText.GetString("FEATURE_FARM_NOT_FOUND", linkEntity.Value + "/" + linkEntity.Key.ToString());
                    }
                }
            }

            foreach (SPFeatureDefinition fd in featuresToActivate)
            {
                if (fd != null)
                {
                    try
                    {
                        activateSiteFeature(fd, targetEntity);
                    }
                    catch (Exception ex)
                    {
                        errorString = errorString + System.Environment.NewLine + ex.Message.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors activateWebSiteFeature at site-collection level. It rechecks inclusion and
        /// current state, refreshes, forces activation, and on failure logs at Error level and
        /// rethrows wrapped.
        /// </summary>
        private void activateSiteFeature(SPFeatureDefinition FeatureDefinition, FeaturesEntity targetEntity)
        {
            try
            {
                if (checkIncludeFeature(FeatureDefinition) && ((ReplicatorSiteEntity)targetEntity.ParentEntity).GetSPSite().Features[FeatureDefinition.Id] == null)
                {
                    ((ReplicatorSiteEntity)targetEntity.ParentEntity).Refresh();
                    ((ReplicatorSiteEntity)targetEntity.ParentEntity).GetSPSite().Features.Add(FeatureDefinition.Id, true);
                }
            }
            catch (Exception ex)
            {
                string err = Environment.NewLine + ResourceText.GetString("FEATURE_ACTIVATION_SITE_COLLECTION_FEATURE_FAILED", FeatureDefinition.DisplayName + "/" + FeatureDefinition.Id);
                Console.WriteLine(err);
                ReplicatorException.LogException(ex, "SITE FEATURE ACTIVATION", err, ReplicatorException.Level.Error);
                throw new ReplicatorException(err, ex, ReplicatorException.Level.Error);
            }
        }

        /// <summary>
        /// Deactivates features that are active on the destination but absent from the entity's
        /// list for its level. Only one of the two lists is filled, according to the parent type.
        /// </summary>
        private String removeFeatures(FeaturesEntity newEntity)
        {
            string errorString = string.Empty;
            bool webFeatureDeactivated = false;

            // Filter out features that are already activated and don't defined.
            List<SPFeatureDefinition> definitionsToDeactivateList = new List<SPFeatureDefinition>();
            // Both lists start empty, so the loop for the level that does not apply runs zero
            // times.
            List<SPFeatureDefinition> definitionsToDeactivateWebList = new List<SPFeatureDefinition>();

            if (newEntity.ParentEntity is ReplicatorSiteEntity)
            {
                // The cast holds because featuresToRemove always builds a
                // List<SPFeatureDefinition>.
                definitionsToDeactivateList = (List<SPFeatureDefinition>)featuresToRemove(((ReplicatorSiteEntity)newEntity.ParentEntity).GetSPSite().Features, newEntity.SCFeatureList);
            }
            else if (newEntity.ParentEntity is IWebEntity)
            {
                definitionsToDeactivateWebList = (List<SPFeatureDefinition>)featuresToRemove(((ReplicatorWebEntity)newEntity.ParentEntity).GetSPWeb().Features, newEntity.WebFeatureList);
            }
            foreach (SPFeatureDefinition fd in definitionsToDeactivateList)
            {
                if (fd != null)
                {
                    try
                    {
                        deactivateSiteFeature(fd, newEntity);
                    }
                    catch (Exception ex)
                    {
                        errorString = errorString + System.Environment.NewLine + ex.Message.ToString();
                    }
                }
            }

            foreach (SPFeatureDefinition fd in definitionsToDeactivateWebList)
            {
                if (fd != null)
                {
                    try
                    {
                        // The flag is set before the call, so the refresh below also runs when
                        // this deactivation throws.
                        webFeatureDeactivated = true;
                        deactivateWebSiteFeature(fd, newEntity);
                    }
                    catch (Exception ex)
                    {
                        errorString = errorString + System.Environment.NewLine + ex.Message.ToString();
                    }
                }
            }

            // The web parent is refreshed once after all its deactivations, not after each one,
            // and only if at least one deactivation was attempted.
            if (newEntity.ParentEntity != null & webFeatureDeactivated && newEntity.ParentEntity is IWebEntity)
            {
                ((ReplicatorWebEntity)newEntity.ParentEntity).Refresh();
            }
            return errorString;
        }

        /// <summary>
        /// Removes the feature only while it is included and still active on the destination web.
        /// The parent is refreshed first, and on failure the error is logged at Error level and
        /// rethrown wrapped.
        /// </summary>
        private void deactivateWebSiteFeature(SPFeatureDefinition FeatureDefinition, FeaturesEntity targetEntity)
        {
            try
            {
                if (checkIncludeFeature(FeatureDefinition) && ((ReplicatorWebEntity)targetEntity.ParentEntity).GetSPWeb().Features[FeatureDefinition.Id] != null)
                {
                    ((ReplicatorWebEntity)targetEntity.ParentEntity).Refresh();
                    ((ReplicatorWebEntity)targetEntity.ParentEntity).GetSPWeb().Features.Remove(FeatureDefinition.Id);
                }
            }
            catch (Exception ex)
            {
                string err = System.Environment.NewLine + ResourceText.GetString("FEATURE_DEACTIVATION_WEB_FEATURE_FAILED", FeatureDefinition.DisplayName + "/" + FeatureDefinition.Id);
                Console.WriteLine(err);
                ReplicatorException.LogException(ex, "WEB FEATURE DE-ACTIVATION", err, ReplicatorException.Level.Error);
                throw new ReplicatorException(err, ex, ReplicatorException.Level.Error);
            }
        }

        /// <summary>
        /// Site-collection counterpart of deactivateWebSiteFeature, acting on GetSPSite().Features.
        /// </summary>
        private void deactivateSiteFeature(SPFeatureDefinition FeatureDefinition, FeaturesEntity targetEntity)
        {
            try
            {
                if (checkIncludeFeature(FeatureDefinition) && ((ReplicatorSiteEntity)targetEntity.ParentEntity).GetSPSite().Features[FeatureDefinition.Id] != null)
                {
                    ((ReplicatorSiteEntity)targetEntity.ParentEntity).Refresh();
                    ((ReplicatorSiteEntity)targetEntity.ParentEntity).GetSPSite().Features.Remove(FeatureDefinition.Id);
                }
            }
            catch (Exception ex)
            {
                string err = Environment.NewLine + ResourceText.GetString("FEATURE_DEACTIVATION_SITE_COLLECTION_FEATURE_FAILED", FeatureDefinition.DisplayName + "/" + FeatureDefinition.Id);
                Console.WriteLine(err);
                ReplicatorException.LogException(ex, "SITE FEATURE DE-ACTIVATION", err, ReplicatorException.Level.Error);
                throw new ReplicatorException(err, ex, ReplicatorException.Level.Error);
            }
        }



        /// <summary>
        /// Returns the active features in the collection that pass checkIncludeFeature and whose
        /// id-and-name pair is missing from FeatureList. An empty FeatureList yields an empty
        /// result, so an entity listing no features never causes deactivation.
        /// </summary>
        private IList featuresToRemove(SPFeatureCollection spFeatureCollection, IList FeatureList)
        {
            List<SPFeatureDefinition> definitionsToDeactivateList = new List<SPFeatureDefinition>();

            if (FeatureList.Count > 0)
            {
                foreach (SPFeature feature in spFeatureCollection)
                {
                    // Active features without a resolvable definition are left untouched.
                    if (feature.Definition != null)
                    {
                        try
                        {
                            // An exception during this check is swallowed, so that feature stays
                            // active.
                            if (checkIncludeFeature(feature.Definition) == true)
                            {
                                // KeyValuePair equality compares both key and value, so a match
                                // needs the same id and the same display name. Example: if the
                                // list holds (X, "Foo") but the destination reports X as "Bar", X
                                // counts as absent and is deactivated.
                                KeyValuePair<Guid, string> linkEntity = new KeyValuePair<Guid, string>(feature.DefinitionId, feature.Definition.DisplayName);
                                if (!FeatureList.Contains(linkEntity))
                                {
                                    definitionsToDeactivateList.Add(feature.Definition);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            return definitionsToDeactivateList;
        }

        /// <summary>
        /// Deletes the entity.
        /// </summary>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="TargetEntity">The target entity</param>
        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
        }

        /// <summary>
        /// Cascades the entity.
        /// </summary>
        /// <param name="EventId">The event id.</param>
        /// <param name="OldFeatureEntity">The source feature entity (old).</param>
        /// <param name="NewFeatureEntity">The new feature entity.</param>
        /// <param name="TargetFeatureEntity">The target feature entity.</param>
        /// <param name="ForceAdd">If set to <c>true</c> forces existing entities to be overwritten. Cannot overwrite certain items.</param>
        /// <param name="QueueSetName">The queue into which the generated events will be put.</param>
        /// <param name="ClassificationId">Specifies the ID of the replication classification for this operation</param>
        public override void CascadeEntity(int EventId, IEntity OldFeatureEntity, IEntity NewFeatureEntity, IEntity TargetFeatureEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            // Filled by TestSetting with the configured wait value.
            object timeout = null;
            FeaturesEntity replEntity = (FeaturesEntity)TargetFeatureEntity;

            // A null target skips both the lock and the event.
            if (replEntity != null)
            {
                // When TestSetting returns true, the thread blocks for Convert.ToInt32(timeout)
                // milliseconds before locking; for example, 5000 pauses five seconds. A value that
                // cannot be converted throws here.
                if (OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.FeatureUpdateEvent", "FeatureWaitTime", out timeout))
                {
                    System.Threading.Thread.Sleep(Convert.ToInt32(timeout));
                }

                ReplicatorSiteEntity rSite = null;
                string webGuid = String.Empty;

                // A site parent is keyed by its EntityId and the Guid.Empty text. Any other parent
                // is cast to ReplicatorWebEntity, which throws for other types, and keyed by its
                // ParentSite and web id.
                if (replEntity.ParentEntity is ReplicatorSiteEntity)
                {
                    rSite = (ReplicatorSiteEntity)replEntity.ParentEntity;
                    webGuid = Guid.Empty.ToString();
                }
                else
                {
                    rSite = ((ReplicatorWebEntity)replEntity.ParentEntity).ParentSite;
                    webGuid = ((ReplicatorWebEntity)replEntity.ParentEntity).GetSPWeb().ID.ToString();
                }

                // Lock the parent entity and add the item to the event queue
                OperationHost.LockEntity(EventId, rSite.EntityId, webGuid, false, ForceAdd);
                // Queues the source Old and New entities rather than the target, in the site event
                // group with id 4400, into the given queue set and classification. ForceAdd is
                // passed through here and to the lock above, while the lock's preceding flag is
                // false, unlike LockEntity's true.
                OperationHost.AddEvent(OldFeatureEntity, NewFeatureEntity, EventGroupIds.SiteEvents, 4400, string.Empty, ForceAdd, QueueSetName, ClassificationId);
            }
        }
    }
}
