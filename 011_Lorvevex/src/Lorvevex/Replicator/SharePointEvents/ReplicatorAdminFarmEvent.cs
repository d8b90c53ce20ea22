using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Brabefen.Entities;
using Brabefen.KPI.Resultant;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.KPI;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// Administrative farm event: the administrative farm settings of this farm (970) or the results
    /// of one of its KPI sets (980) are sent to the administrative farm. The entity is built from
    /// this farm's own settings; ItemGuid names the KPI set.
    /// </summary>
    public class ReplicatorAdminFarmEvent : Event
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to ReplicatorAdminFarmEvent.
        /// </summary>
        public enum Events
        {
            AdminFarmSettingsUpdate = 970,
            KPIResultsUpdate = 980
        }

        public ReplicatorAdminFarmEvent() { }

        public ReplicatorAdminFarmEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
        {
            EntityFilled = true;
            if (this.EventTypeId == (int)Events.KPIResultsUpdate)
                return createKPIResultsEntity();

            ReplicatorAdminFarmSettingsEntity settings = new ReplicatorAdminFarmSettingsEntity();
            settings.AdminFarmName = this.Replicator.AdministrativeFarmSettings.AdminFarmName;
            settings.AdminFarmID = this.Replicator.AdministrativeFarmSettings.AdminFarmID;
            settings.FarmSettingsWebAppProxyId = this.Replicator.AdministrativeFarmSettings.FarmSettingsProxyWebAppID;
            settings.EntityName = settings.AdminFarmName;
            return settings;
        }

        /// <summary>
        /// The settings and results are sent as they are, so the new entity is the old one.
        /// </summary>
        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = true;
            return OldEntity;
        }

        /// <summary>
        /// The KPI set's results, serialised as the DataContract XML the receiving controller reads
        /// back. A KPI set that no longer exists gives no entity.
        /// </summary>
        private IEntity createKPIResultsEntity()
        {
            ReplicatorKPISet kpiSet = this.Replicator.AllKPISets.GetKPISetByID(this.ItemGuid);
            if (kpiSet == null)
                return null;

            ReplicatorKPIResultsEntity results = new ReplicatorKPIResultsEntity();
            results.EntityName = kpiSet.Name;
            results.Name = kpiSet.Name;
            results.OwnerId = kpiSet.OwnerId;
            results.ContainerId = kpiSet.ContainerId;
            results.FarmId = this.Replicator.FarmID;
            results.FarmName = this.Replicator.FarmFriendlyName;
            results.EngineName = kpiSet.EngineName;
            results.LastEvaluated = kpiSet.LastEvaluated;
            results.KPIResultsVersion = kpiSet.KPIResultsVersion;
            if (kpiSet.KPIResults != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    new DataContractSerializer(typeof(KPIResultantSet)).WriteObject(ms, kpiSet.KPIResults);
                    results.KPIResults = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return results;
        }
    }
}
