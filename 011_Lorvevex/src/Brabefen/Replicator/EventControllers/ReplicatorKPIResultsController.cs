using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;

using Microsoft.SharePoint;

using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.KPI;
using Brabefen.Replicator.KPI.EnterpriseReporting;
using Brabefen.Replicator.EventControllers;

using Brabefen.KPI.Resultant;

using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// Applies KPI results sent by a remote farm to the matching local KPI set, creating the set
    /// when none exists yet. Only enterprise licences with the Enterprise BI feature are accepted.
    /// </summary>
    class ReplicatorKPIResultsController : ReplicatorEventController
    {
        #region Properties

        /// <summary>
        /// Cached the first time RenameToFarmName is read. Marked NonSerialized so a copy of the
        /// controller reads the setting again.
        /// </summary>
        [NonSerialized]
        private bool? _renameToFarmName;

        protected bool RenameToFarmName
        {
            get
            {
                // The rename is on unless the DoNotRenameToFarmName setting is present, so a
                // missing setting means sets are renamed.
                if (!this._renameToFarmName.HasValue)
                {
                    this._renameToFarmName = !TestSetting("Lorvevex.Replicator.EventHandlers.KPIResultsUpdate",
                        KPIResultsEventSettings.DoNotRenameToFarmName.ToString());
                }

                return this._renameToFarmName.Value;
            }
        }

        public ReplicatorKPIResultsEntity OldReplicatorKPIResultsEntity
        {
            get
            {
                return (ReplicatorKPIResultsEntity)ControllerEvent.OldEntity;
            }
        }

        #endregion

        #region Overrides

        public override void ExtractEntities()
        {
#pragma warning disable 0612, 0618
            // The cast throws when the captured event is not an admin farm event. This controller
            // only handles that kind of event.
            ReplicatorAdminFarmEvent re = (ReplicatorAdminFarmEvent)this.Event.SharePointEvent;
            bool disposable;
            // The old entity is passed on to RetrieveNewEntity, so it must be fetched first. The
            // disposable flags are not used here.
            IEntity oldEntity = re.RetrieveOldEntity(this, out disposable);
            ControllerReplicatorEvent.OldEntity = oldEntity;
            bool newdisposable = false;
            ControllerReplicatorEvent.NewEntity = re.RetrieveNewEntity(this, oldEntity, out newdisposable);
#pragma warning restore 0612, 0618
        }

        public override void Lock(bool IgnoreEvent)
        {
            // With no incoming entity there is no farm or owner ID to lock on, so no lock is
            // taken.
            if (this.OldReplicatorKPIResultsEntity != null)
            {
                Server Server = this.CurrentQueueItem.Server;
                // Relocks should overwrite the previous lock. ForceAdd must be added to prevent any uncaught exceptions. 
                ((Brabefen.Connections.SOM.Connection)this.Connection).PublishServer.AddItemLock(this.Event, Server, Guid.Empty, 
                    this.OldReplicatorKPIResultsEntity.FarmId, this.OldReplicatorKPIResultsEntity.OwnerId, 
                    IgnoreEvent, this.Event.ForceAdd);
            }
        }

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            // Enterprise BI is a licensed feature. Each replicated portal's farm ID is known in advance to enterprise source farm.
            // When a replciated portal performs an action which triggers the replcication of admin objects (e.g. KPI results) to the 
            // source farm's admin web application; it will be noted that this web application is the source farms proxy web app and 
            // therefore memebership testing will be provided by SPUserCodeSanbox. Since we very early on in the enterprise licensed
            // features went with the KPI replication code opposed to adding new replication code to manage enterprise specific admin 
            // entity types. In a future release it would be preferable to refactor the code of a certain type. For the above reasons 
            // it must be verified that incoming KPI results sets compared against KPI details are only enteprise licensed.
            bool containsEEFeature = false;
            // Both the enterprise licence and the Enterprise BI feature must be on. Otherwise the
            // else branch throws a licensing exception.
            if (this.Replicator.License.EnterpriseLicense &&
                this.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.EnterpriseMonitoring))
            {
                containsEEFeature = true;
            }

            if (containsEEFeature)
            {
                // Results are only applied when the publish server is the admin farm proxy web
                // app. For any other server the event returns without doing anything and without
                // an error.
                if (this.Replicator.isAdminFarmProxyWebApp(((Brabefen.Connections.SOM.Connection)this.Connection).PublishServer.RemoteID))
                {
                    // Owner ID and farm ID together identify the set. If either is missing the
                    // event is rejected, not treated as a new set.
                    if ((this.OldReplicatorKPIResultsEntity != null) &&
                        (!string.IsNullOrEmpty(this.OldReplicatorKPIResultsEntity.OwnerId)) &&
                        (this.OldReplicatorKPIResultsEntity.FarmId != Guid.Empty))
                    {
                        ReplicatorKPISet[] currentSets = this.Replicator.AllKPISets.
                            GetKPISetByOwnerIDAndRemoteFarmID(
                                this.OldReplicatorKPIResultsEntity.OwnerId,
                                this.OldReplicatorKPIResultsEntity.FarmId);

                        ReplicatorKPISet rSet = null;
                        KPIResultantSet kpiResultSet = null;
                        // When several sets match, only the first is updated.
                        if (currentSets.Length > 0)
                        {
                            rSet = currentSets[0];

                            // Ensure that the local UPS does not have more recent results (KPIResultsVersion).  
                            // This might just be a scheduling detail, but we don't want to allow older data in which is the
                            // cause of conflicts for other items as common ancestors are not seen.  Operations should be
                            // done one at a time.
                            string errorMsg = string.Empty;
                            // Newer local results cause the incoming ones to be dropped. An equal
                            // version is also dropped, but logged as a warning. Both cases log and
                            // return without throwing, so the event does not fail.
                            if (rSet.KPIResultsVersion > this.OldReplicatorKPIResultsEntity.KPIResultsVersion)
                            {
                                errorMsg = ResourceText.GetString(
                                    "ERROR_REP_KPI_SET_RESULTS_NEWER_RESULTS_EXIST", 
                                    this.OldReplicatorKPIResultsEntity.EntityName);
                            }
                            else if (rSet.KPIResultsVersion == this.OldReplicatorKPIResultsEntity.KPIResultsVersion)
                            {
                                errorMsg = ResourceText.GetString(
                                    "WARNING_REP_KPI_RESULTS_OF_SAME_VERSION_FOUND", 
                                    this.OldReplicatorKPIResultsEntity.EntityName);
                            }

                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                ReplicatorException.LogException("KPI Results Replication", 
                                    errorMsg, ReplicatorException.Level.Warning, true);

                                return;
                            }

                            //If the entity already exists in the admin farm and the remote farm name changes,
                            //the KPI set name is updated to reflect the remote farm name.
                            if (RenameToFarmName && !rSet.Name.Equals(OldReplicatorKPIResultsEntity.FarmName))
                            {
                                // The rename only applies when the setting is on and the stored
                                // name differs from the incoming farm name.
                                rSet.Name = OldReplicatorKPIResultsEntity.FarmName;
                            }

                            // Recover existing resultset
                            kpiResultSet = rSet.KPIResults;
                        }
                        else // We need to create a new set
                        {
                            // A new set is added before it is filled in. It is saved only by the
                            // update call further down, and only when results are present.
                            rSet = this.Replicator.AllKPISets.Add();

                            // Fall back to the owner ID if name isn't set
                            string kpiSetName = this.OldReplicatorKPIResultsEntity.EntityName;
                            //set name when rename to farm name setting is off.
                            if (RenameToFarmName)
                            {
                                // With the rename setting on, the farm name replaces the entity
                                // name. If the chosen name is empty, the set keeps whatever name
                                // Add gave it.
                                kpiSetName = this.OldReplicatorKPIResultsEntity.FarmName;
                            }
                            
                            if (!string.IsNullOrEmpty(kpiSetName))
                            {
                                rSet.Name = kpiSetName;
                            }
                            rSet.OwnerId = this.OldReplicatorKPIResultsEntity.OwnerId;
                            rSet.ContainerId = this.OldReplicatorKPIResultsEntity.ContainerId;

                            if (!string.IsNullOrEmpty(this.OldReplicatorKPIResultsEntity.EngineName))
                            {
                                rSet.EngineName = this.OldReplicatorKPIResultsEntity.EngineName;
                            }

                            rSet.RemoteFarmID = this.OldReplicatorKPIResultsEntity.FarmId;
                            // Sets built from replicated results are tagged with Utility engine
                            // affinity.
                            rSet.KPISetEngineAffinity = ReplicatorKPISetEngineAffinity.Utility;
                        }

                        // DateTime.MinValue means the sender gave no evaluation time, so the
                        // existing value is kept.
                        if (this.OldReplicatorKPIResultsEntity.LastEvaluated != DateTime.MinValue)
                        {
                            rSet.LastEvaluated = this.OldReplicatorKPIResultsEntity.LastEvaluated;
                        }

                        if (!string.IsNullOrEmpty(this.OldReplicatorKPIResultsEntity.KPIResults))
                        {
                            // Convert string results into resultset object
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // Test whether the results are actually a KPIResultantSet
                                KPIResultantSet resultSet;
                                // The results arrive as serialized XML text. They are written to a
                                // stream and rewound so that DataContractSerializer reads from the
                                // start.
                                byte[] buf = Encoding.UTF8.GetBytes(this.OldReplicatorKPIResultsEntity.KPIResults);
                                ms.Write(buf, 0, buf.Length);
                                ms.Position = 0;

                                DataContractSerializer s = new DataContractSerializer(typeof(KPIResultantSet));
                                try
                                {
                                    resultSet = (KPIResultantSet)s.ReadObject(ms);
                                    // If ReadObject returns null, nothing is replaced, but
                                    // AllKPISets.update below still runs.
                                    if (resultSet != null)
                                    {
                                        if (RenameToFarmName)
                                        {
                                            //KPI result's name is not serialized due to attribute [IgnoreDataMember]. This means that
                                            //KPI results name must be manually renamed to Farm Name from incoming KPIResultEntity
                                            //for which FarmName has already been resolved.
                                            resultSet.Name = OldReplicatorKPIResultsEntity.FarmName;
                                        }

                                        // Expiry times must be rewritten before the set is stored.
                                        // The serialized values come from the remote farm's own
                                        // schedule.
                                        updateMinutesUntilExpiryForResultantSet(resultSet);

                                        //Send alerts for replicated resultant sets that are set to
                                        //send out alerts when results fall within a certain threshold.
                                        ReplicatorKPIEnterpriseAlerting.ProcessAlerts(kpiResultSet, resultSet);

                                        // Assign possibly changed id and reset other results fields and replace results
                                        rSet.KPISetId = resultSet.Id;
                                        // The version is stored along with the results so that the
                                        // next incoming batch of the same or an older version is
                                        // rejected above.
                                        rSet.KPIResults = resultSet;
                                        rSet.KPIResultsVersion = this.OldReplicatorKPIResultsEntity.KPIResultsVersion;

                                        // mark results as dirty so that when process interval hits (after RF apply) re-export will not happen
                                        rSet._kpiResultsIsDirty = true;
                                    }
                                }
                                catch (SerializationException serializationException)
                                {
                                    // Results that will not deserialize as a KPIResultantSet are
                                    // reported the same way as missing results.
                                    throw new ReplicatorException(ResourceText.GetString(
                                        "ERROR_REP_KPI_SET_RESULTS_MISSING_KPI_RESULTS_PROP"), serializationException);
                                }
                            }

                            // This saves every change made to the set, both when it is created and
                            // when it is renamed. It only runs when results are present.
                            this.Replicator.AllKPISets.update(
                                true,
                                false,
                                false);
                        }
                        else
                        {
                            // Empty results throw. Any set created just above is then never saved.
                            throw new ReplicatorException(ResourceText.GetString(
                                "ERROR_REP_KPI_SET_RESULTS_MISSING_KPI_RESULTS_PROP"));
                        }
                    }
                    else
                    {
                        throw new ReplicatorException(ResourceText.GetString(
                            "ERROR_REP_KPI_SET_RESULTS_OWNER_ID_OR_FARM_ID_PROP_MISSING"));
                    }
                }
            }
            else
            {
                throw new ReplicatorException(
                    ResourceText.GetString("ERR_ENTERPRISE_MONITORING_NOT_LICENSED"),
                    ReplicatorException.Level.Error);
            }
        }

        #endregion

        #region Enums
        /// <summary>
        /// The name of this value is tested as a setting key. The numeric value itself is not used.
        /// </summary>
        internal enum KPIResultsEventSettings
        {
            DoNotRenameToFarmName = 0
        }            

        #endregion
        
        #region Private Methods
        //A replicated resultant set cannot be retrieved if the Max age of a source set has a setting of more than 233 days
        //Use new syntax for ResultExpiry: DateTime.Now instead of DateTime.MaxValue
        private void updateMinutesUntilExpiryForResultantSet(KPIResultantSet KPIResultantSet)
        {
            //Set expiration date based on replicator scheduling job.
            //This expiration date gets swapped out once the KPIResultantSet
            //gets serialized and passed to IReporting
            if (KPIResultantSet.ResultExpiry != DateTime.MinValue)
            {
                // Expiry is twice the scheduling job interval, which the code treats as
                // milliseconds. For example, an interval of 300000 gives an expiry 10 minutes from
                // now. A MinValue expiry stays unset.
                KPIResultantSet.ResultExpiry = DateTime.Now.AddMilliseconds(
                        2 * this.GetConfiguration<int>("Replicator.Settings.GeneralSettings.KPIReplicationSchedulingJobInterval"));
            }

            //If the entity is a set, recursively go through all sets. 
            foreach (IKPIResultant r in KPIResultantSet)
            {
                if (r is KPIResultantSet)
                {
                    // Nested sets are handled by recursion, so every level gets the same expiry
                    // rule.
                    updateMinutesUntilExpiryForResultantSet(r as KPIResultantSet);
                }
                else
                {
                    //Set expiration date based on replicator scheduling job.
                    //This expiration date gets swapped out once the KPIResultantSet
                    //gets serialized and passed to IReporting
                    if (r.ResultExpiry != DateTime.MinValue)
                    {
                        r.ResultExpiry = DateTime.Now.AddMilliseconds(
                                2 * GetConfiguration<int>("Replicator.Settings.GeneralSettings.KPIReplicationSchedulingJobInterval"));
                    }
                }
            }
        }
        #endregion
    }
}
