/*
 * Replicates SharePoint alerts between webs through the replicator's operation interface.
 * FillEntity reads a live SPAlert into an AlertEntity, including item data for item alerts and a
 * view title in place of the view id. For move operations it then deletes the source alert.
 * FindEntity locates the matching alert on the target, either from the SPAlert the entity already
 * carries or by title. CreateEntity adds a new alert, and UpdateEntity writes the captured fields
 * onto an existing one. DeleteEntity removes it, and CascadeEntity queues the event with the host.
 * Before each save, the entity is locked through OperationHost, so the change event the save
 * itself raises is ignored.
 */
using System;
using System.Collections;
using System.Data;
using Microsoft.SharePoint;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;
using Brabefen.EntityOperations.SOM.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public class AlertOperations : OperationBase
    {
        public const string PATH_SEPARATOR = @"\";
        public const string VIEW_ID = "viewid";
        public const string SITE_URL = "siteurl";
        public const string MOBILE_URL = "mobileurl";
        /// <summary>
        /// Appended to the target web's URL to form the alert's mobile URL property.
        /// </summary>
        public const string LAYOUT_MOBILE_URL = "/_layouts/mobile/";

        #region IOperations Members

        /// <summary>
        /// Finds the alert.
        /// </summary>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            // ParentEntity must be a ReplicatorWebEntity for this cast to succeed.
            Brabefen.Replicator.Entities.ReplicatorWebEntity p = (Brabefen.Replicator.Entities.ReplicatorWebEntity)ParentEntity;
            AlertEntity old = (AlertEntity)OldEntity;
            AlertEntity compareTo = (AlertEntity)NewEntity;
            AlertEntity newEntity = null;

            try
            {
                // An old entity that still carries its SPAlert is wrapped as is, under the given
                // parent, with no search.
                if (old.GetSPAlert() != null)
                {
                    newEntity = new AlertEntity();
                    newEntity.SetSPAlert(ParentEntity, old.GetSPAlert());
                }

                if (newEntity == null)
                {
                    // Otherwise the target web's alerts are searched by title. The first alert
                    // with that exact title wins, and null is returned when none matches.
                    SPAlert targetAlert = this.findAlertByName(p.GetSPWeb().Alerts, old.EntityName);
                    if (targetAlert != null)
                    {
                        newEntity = new AlertEntity();
                        newEntity.SetSPAlert(ParentEntity, targetAlert);
                    }
                }
            }
            catch (SPException ex)
            {
                // Only the SharePoint message is kept; the SPException itself is not attached.
                throw new ReplicatorException(ex.Message);
            }

            return newEntity;
        }

     

        /// <summary>
        /// Fills the alert.
        /// </summary>
        /// <param name="Entity">The entity.</param>
        /// <param name="FillLevel">The fill level.</param>
        /// <param name="EntityCustomFillLevelFlag">The entity custom fill level flag.</param>
        /// <param name="AdditionalData">The additional data.</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            Entity.FillLevel = FillLevel;

            Entity.ContentFillLevel = EntityCustomFillLevelFlag;
            Brabefen.Replicator.Entities.ReplicatorWebEntity parentWeba = null;
            // Item and user data need a web. A site parent is replaced by a wrapper around its
            // root web, and any IWebEntity parent must be a ReplicatorWebEntity for the cast to
            // succeed.
            if (Entity.ParentEntity is IWebEntity)
            {
                parentWeba = (Brabefen.Replicator.Entities.ReplicatorWebEntity)Entity.ParentEntity;
            }
            else if (Entity.ParentEntity is Brabefen.Replicator.Entities.ReplicatorSiteEntity)
            {
                Brabefen.Replicator.Entities.ReplicatorSiteEntity parentSite = (Brabefen.Replicator.Entities.ReplicatorSiteEntity)Entity.ParentEntity;

                parentWeba = new Brabefen.Replicator.Entities.ReplicatorWebEntity();
                parentWeba.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);
            }

            AlertEntity rep_alert = (AlertEntity)Entity;
            try
            {
                SPAlert oAlert = rep_alert.GetSPAlert();
                // When the fill level does not ask for contents, only the two fill-level fields
                // above are recorded.
                if (OperationBase.TestFillContents(FillLevel))
                {
                    rep_alert.EntityName = oAlert.Title;
                    rep_alert.AlertType = (int)oAlert.AlertType;
                    rep_alert.EventType = (int)oAlert.EventType;
                    rep_alert.AlertFreq = (int)oAlert.AlertFrequency;
                    rep_alert.Filter = oAlert.Filter;
                    rep_alert.AlertGuid = oAlert.ID;
                    if (oAlert.User != null)
                        rep_alert.UserLogin = oAlert.User.LoginName;
                    if (oAlert.List != null)
                        rep_alert.ListTitle = oAlert.List.Title;
                    // Set from the host's source data; see isMovingAlert for the format.
                    rep_alert.MoveAlert = this.isMovingAlert(this.OperationHost.SourceData);
                    //will have additional fills based on the type of the alert
                    rep_alert.User = new Brabefen.Replicator.Entities.ReplicatorUserEntity();
                    ((Brabefen.Replicator.Entities.ReplicatorUserEntity)rep_alert.User).SetSPUser(parentWeba.ParentSite, oAlert.User);
                    // For item alerts, the item is captured too. It is filled with contents and
                    // child containers at full content level, so CreateEntity can find the
                    // matching item on the target.
                    if (rep_alert.AlertType == (int)SPAlertType.Item)
                    {
                        rep_alert.ListItemId = oAlert.ItemID;
                        Brabefen.Replicator.Entities.ReplicatorListEntity list = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        list.SetSPList(parentWeba, oAlert.Item.ParentList);
                        Brabefen.Replicator.Entities.ReplicatorListItemEntity entity = new Brabefen.Replicator.Entities.ReplicatorListItemEntity();
                        entity.SetSPListItem(list, oAlert.Item);
                        new ListItemOperations() { OperationHost = this.OperationHost }.FillEntity(entity, (EntityFillLevel.Contents | EntityFillLevel.ChildContainers), ContentEntityFillLevel.Full, String.Empty); 
                        rep_alert.Item = entity;
                    }

                    foreach (string key in oAlert.Properties.Keys)
                    {
                        rep_alert.PropertiesKey.Add(key, oAlert.Properties[key]);
                    }

                    // The view is stored by title rather than GUID, since ids differ between webs;
                    // UpdateEntity looks the view up by this name on the target list.
                    if (!String.IsNullOrEmpty(oAlert.Properties[VIEW_ID]))
                    {
                        Guid viewID = new Guid(oAlert.Properties[VIEW_ID]);
                        try
                        {
                            SPView view = oAlert.List.Views[viewID];
                            rep_alert.ViewName = view.Title;
                        }
                        catch (ArgumentException)
                        {
                        }
                    }

                    // A time is kept only for daily or weekly style alerts; immediate alerts carry
                    // none.
                    if (oAlert.AlertFrequency != SPAlertFrequency.Immediate)
                    {
                        rep_alert.AlertTime = oAlert.AlertTime;
                    }
                    /* Remove the alert if the replication from Source to Target is Move(Cut and Paste) operation */
                    if (rep_alert.MoveAlert)
                    {
                        // On a move, the source alert is renamed and saved, then deleted from the
                        // source web. This runs after every field above has been captured.
                        oAlert.Title = "DeletedByRepAdm";
                        oAlert.Update(false);
                        parentWeba.GetSPWeb().Alerts.Delete(oAlert.ID); 
                    }

                }
            }
            catch (SPException)
            {
            }
        }

        /// <summary>
        /// Checks the for conflict.
        /// </summary>
        /// <param name="EventId">The event id.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <param name="Entity">The entity.</param>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // Alerts never report a conflict, so replication always proceeds.
            return false;
        }

        /// <summary>
        /// Locks the alert.
        /// </summary>
        /// <param name="EventId">The event id.</param>
        /// <param name="ParentEntity">The parent entity.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="TargetEntity">The target entity.</param>
        /// <param name="IgnoreEvent">if set to <c>true</c> [ignore event].</param>
        /// <param name="ForceAdded">if set to <c>true</c> [force added].</param>
        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            string EntityName = String.Empty;

            // New and old names are both locked under the same parent id, so an event for either
            // name is covered. A null entity is skipped.
            if ((NewEntity != null))
            {
                OperationHost.LockEntity(EventId, ParentEntity.EntityId, NewEntity.EntityName, IgnoreEvent, ForceAdded);
            }

            if ((OldEntity != null))
            {
                OperationHost.LockEntity(EventId, ParentEntity.EntityId, OldEntity.EntityName, IgnoreEvent, ForceAdded);
            }
        }

        /// <summary>
        /// Creates the alert.
        /// </summary>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="ParentEntity">The parent entity.</param>
        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            // Only the title, the type and the list or item binding are set here; frequency, user,
            // filter and properties are written in UpdateEntity.
            Brabefen.Replicator.Entities.ReplicatorWebEntity p = (Brabefen.Replicator.Entities.ReplicatorWebEntity)ParentEntity;
            AlertEntity newAlert = (AlertEntity)NewEntity; 
            SPAlert oTempAlert = p.GetSPWeb().Alerts.Add();
            oTempAlert.Title = newAlert.EntityName;
            oTempAlert.AlertType = (SPAlertType)newAlert.AlertType;
            switch (oTempAlert.AlertType)
            {
                case SPAlertType.List:
                    // The list is resolved by title on the target web.
                    oTempAlert.List = p.GetSPWeb().Lists[newAlert.ListTitle];
                    break;
                case SPAlertType.Item:
                    Brabefen.Replicator.Entities.ReplicatorListItemEntity targetListItemOld = (Brabefen.Replicator.Entities.ReplicatorListItemEntity)newAlert.Item;
                    // Without a list name, the item alert is saved with no item bound.
                    if (!string.IsNullOrEmpty(targetListItemOld.ListName))
                    {
                        SPList li = p.GetSPWeb().Lists[targetListItemOld.ListName];
                        Brabefen.Replicator.Entities.ReplicatorListEntity l = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        l.SetSPList(p, li);
                        // The captured source item serves as the search key for the same item in
                        // the target list.
                        Brabefen.Replicator.Entities.ReplicatorListItemEntity targetListItem = (Brabefen.Replicator.Entities.ReplicatorListItemEntity)new ListItemOperations().FindEntity(l, targetListItemOld, null);
                        oTempAlert.Item = targetListItem.GetSPListItem();
                    }
                    break; 
            }


            // On a move, the host stops queueing events, so creating the copy does not replicate
            // back.
            if (newAlert.MoveAlert)    
                this.OperationHost.AllowQueueEvents = false;            
            //Unlock the Host so that any changes being applied will be allowed
            this.OperationHost.Unlock();

            //Now lock the new entity to that any changes detected later are ignored
            LockEntity((int)EventIds.WebEvents.AlertAdd, ParentEntity, OldEntity, NewEntity, null, true, true);
            
            // Save happens only after the lock above, so the resulting add event is ignored. False
            // keeps SharePoint from sending a confirmation e-mail.
            oTempAlert.Update(false);

            AlertEntity newEntity = new AlertEntity();
            newEntity.SetSPAlert(ParentEntity, oTempAlert);
            return newEntity;
        }

        /// <summary>
        /// Updates the alert.
        /// </summary>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="TargetEntity">The target entity.</param>
        /// <param name="IsNew">if set to <c>true</c> [is new].</param>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            Brabefen.Replicator.Entities.ReplicatorWebEntity parentWeba = null;
            // Resolves the parent web exactly as FillEntity does, including the site-to-root-web
            // case.
            if (TargetEntity.ParentEntity is IWebEntity)
            {
                parentWeba = (Brabefen.Replicator.Entities.ReplicatorWebEntity)TargetEntity.ParentEntity;
            }
            else if (TargetEntity.ParentEntity is Brabefen.Replicator.Entities.ReplicatorSiteEntity)
            {
                Brabefen.Replicator.Entities.ReplicatorSiteEntity parentSite = (Brabefen.Replicator.Entities.ReplicatorSiteEntity)TargetEntity.ParentEntity;

                parentWeba = new Brabefen.Replicator.Entities.ReplicatorWebEntity();
                parentWeba.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);
            }

            AlertEntity newAlert = (AlertEntity)NewEntity;
            AlertEntity currentAlert = (AlertEntity)TargetEntity;
            try
            {
                SPAlert oTempAlert = currentAlert.GetSPAlert();
                oTempAlert.Title = newAlert.EntityName;
                oTempAlert.EventType = (SPEventType)newAlert.EventType;
                oTempAlert.AlertFrequency = (SPAlertFrequency)newAlert.AlertFreq;
                // As in FillEntity, the alert time is written only for alerts that are not
                // immediate.
                if (oTempAlert.AlertFrequency != SPAlertFrequency.Immediate)
                {
                    oTempAlert.AlertTime = newAlert.AlertTime;
                }
                oTempAlert.Filter = newAlert.Filter;
                oTempAlert.Status = (SPAlertStatus)newAlert.Status;

                // The user is mapped through UserOperations on the web's parent. If no match is
                // found, the alert keeps its current user.
                Brabefen.Replicator.Entities.ReplicatorUserEntity rUser = (Brabefen.Replicator.Entities.ReplicatorUserEntity)new UserOperations(this.OperationHost).FindEntity(parentWeba.ParentEntity, newAlert.User, null);
                if (rUser != null)
                    oTempAlert.User = rUser.GetSPUser();

                // The template is taken from the target list named by ListTitle.
                oTempAlert.AlertTemplate = parentWeba.GetSPWeb().Lists[newAlert.ListTitle].AlertTemplate;

                foreach (DictionaryEntry pair in newAlert.PropertiesKey)
                {
                    oTempAlert.Properties[pair.Key.ToString()] = pair.Value.ToString();
                }

                // Copied properties carry the source web's URLs, so these two are overwritten
                // afterwards. A target web at <url> gets siteurl <url> and mobileurl
                // <url>/_layouts/mobile/.
                oTempAlert.Properties[SITE_URL] = parentWeba.GetSPWeb().Url;
                oTempAlert.Properties[MOBILE_URL] = parentWeba.GetSPWeb().Url + LAYOUT_MOBILE_URL;

                if (!String.IsNullOrEmpty(newAlert.ViewName))
                {
                    try
                    {
                        // Converts the captured view title back into the target list's view id.
                        SPView view = oTempAlert.List.Views[newAlert.ViewName];
                        oTempAlert.Properties[VIEW_ID] = view.ID.ToString();
                    }
                    catch
                    {
                        //There's no view associated with the Alert.
                    }
                }


                //Now lock the new entity to that any changes detected later are ignored
                LockEntity((int)EventIds.WebEvents.AlertUpdate, currentAlert.ParentEntity, OldEntity, NewEntity, TargetEntity, true, true);

                oTempAlert.Update(false); 
            }
            catch (ReplicatorException)
            {
            }

            // The target entity is returned even if the update did not go through.
            return currentAlert;
        }

        /// <summary>
        /// Deletes the alert.
        /// </summary>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="TargetEntity">The target entity.</param>
        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            // A target without a live SPAlert is reported as a warning. That warning, like any
            // other failure, is rethrown as a Warning-level ReplicatorException carrying its
            // message.
            AlertEntity newAlert = (AlertEntity)TargetEntity;
            try
            {
                if (newAlert.GetSPAlert() != null)
                    newAlert.Delete(); 
                else throw new ReplicatorException(Utilities.ResourceText.GetString("WARNING_DELETE_ALERT"), ReplicatorException.Level.Warning);
            }
            catch (Exception ex)
            {
                throw new ReplicatorException(ex.Message, ReplicatorException.Level.Warning);
            }
        }

        /// <summary>
        /// Called by the Event Processor the indicate that the host should peform the cascade.
        /// </summary>
        /// <param name="EventId">The event id.</param>
        /// <param name="OldEntity">The old entity.</param>
        /// <param name="NewEntity">The new entity.</param>
        /// <param name="TargetEntity">The target entity.</param>
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            // For event id 4302 nothing is unlocked, locked or queued.
            if (EventId != 4302)            
            {
                // Unlocks, then locks with IgnoreEvent false and ForceAdded true, before the event
                // is queued in the web events group.
                OperationHost.Unlock();
                LockEntity(EventId, TargetEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, true);
                OperationHost.AddEvent(OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.WebEvents, EventId, String.Empty, ForceAdd, QueueSetName, ClassificationId);
            }
            // ********** WARN!!! NOTHING should follow event the AddEvent. Why? because of the AllowQueueEvents option avaliable in the UI. Doing so will 
            // will cause Sync issues - just wen logic requires not to queue events.  ********************************
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Linear scan comparing titles with exact, case-sensitive equality.
        /// </summary>
        private SPAlert findAlertByName(SPAlertCollection SPAlertCollection, string AlertTitle)
        {
            SPAlert aReturn = null;

            foreach (SPAlert alert in SPAlertCollection)
            {
                if (alert.Title == AlertTitle)
                {
                    aReturn = alert;
                    break;
                }
            }
            return aReturn;
        }

        /// <summary>
        /// SourceData is '|'-separated, and its fifth field (index 4) is read as a boolean. For
        /// example, "a|b|c|d|True" gives true. With fewer than five fields or a value that does not
        /// parse, the result is false.
        /// </summary>
        internal bool isMovingAlert(string SourceData)
        {
            if (!string.IsNullOrEmpty(SourceData) && SourceData.Contains("|"))
            {
                String[] MoveData = SourceData.Split(new Char[] { '|' });
                if (MoveData.Length >= 5)
                {
                    bool moveAlert = false;
                    bool.TryParse(MoveData[4], out moveAlert);
                    return moveAlert;
                }
            }
            return false;
        }

        #endregion
    }
}
