/*
 * Replicates SharePoint site columns on a web. It finds the matching field on a target web, fills
 * a SiteColumnEntity from an SPField, and creates, updates or deletes the column through the Field
 * wrapper built by FieldFactory. Each method casts its parent entity to ReplicatorWebEntity and
 * works on that entity's SPWeb. Locks go through OperationHost.LockEntity, keyed by the web's
 * EntityId and a column name or id. CreateEntity locks before the field is added, calls Unlock,
 * then locks again using the column it just created. CascadeEntity calls Unlock, locks again and
 * queues the event.
 */
using System;
using System.IO;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;

using Brabefen.Entities;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    ///     This class is used to perform all entity operations on <see cref="SiteColumnEntity" />
    /// </summary>
    public class SiteColumnOperations : OperationBase
    {
        #region Constructors
        /// <summary>
        ///     Defaul constructor for <see cref="SiteColumnOperations" />
        /// </summary>
        public SiteColumnOperations()
            : base()
        {
        }

        /// <summary>
        ///     Default constructor for <see cref="SiteColumnOperations" />
        /// </summary>
        /// <param name="OperationHost">The host on which operations will occur</param>
        public SiteColumnOperations(Brabefen.Connections.IEntityOperationHost OperationHost)
            : base(OperationHost)
        {
        }
        #endregion

        #region Overrides
        /// <summary>
        ///     Implementation of <see cref="OperationBase.FindEntity"/>
        /// </summary>
        public override Brabefen.Entities.IEntity FindEntity(Entities.IEntity ParentEntity, Entities.IEntity OldEntity, Entities.IEntity NewEntity)
        {
            // These casts throw InvalidCastException if the caller passes entities of other types.
            ReplicatorWebEntity rwEntity = (ReplicatorWebEntity)ParentEntity;
            SiteColumnEntity oldSiteColumnEntity = (SiteColumnEntity)OldEntity;
            SiteColumnEntity reE = null;
            // If the old entity already holds an SPField, it is wrapped as it is. Its own
            // ParentEntity is kept, not the web passed in.
            if (oldSiteColumnEntity.GetSPField() != null)
            {
                reE = new SiteColumnEntity();
                reE.SetSPField(oldSiteColumnEntity.ParentEntity, oldSiteColumnEntity.GetSPField());
            }
            else
            {
                // Otherwise the target web is searched in three steps, and each step runs only
                // while nothing has been found: internal name, then the collection indexer with
                // EntityName, then Field.FindField.
                SPField field = null;
                // A lookup that throws is swallowed, so a miss falls through to the next step
                // instead of ending the search.
                try
                {
                    if (!String.IsNullOrEmpty(oldSiteColumnEntity.InternalName))
                    {
                        field = rwEntity.GetSPWeb().Fields.GetFieldByInternalName(oldSiteColumnEntity.InternalName);
                      
                    }
                }
                catch
                {

                }
                if (field == null && !String.IsNullOrEmpty(oldSiteColumnEntity.EntityName))
                {
                    try
                    {
                        field = rwEntity.GetSPWeb().Fields[oldSiteColumnEntity.EntityName];
                    }
                    catch
                    {

                    }
                }
                if (field == null && oldSiteColumnEntity.Field != null)
                {
                    field = (oldSiteColumnEntity.Field as Field).FindField(rwEntity);
                }
                // Returns null when no step finds a field, so the caller can tell that the column
                // does not exist on the target.
                if (field != null)
                {
                    reE = new SiteColumnEntity();
                    reE.SetSPField(rwEntity, field);
                }
            }
            return reE;
        }
        /// <summary>
        ///     Implementation of <see cref="OperationBase.FillEntity"/>
        /// </summary>
        public override void FillEntity(Entities.IEntity Entity, Entities.EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // The requested fill levels are recorded on the entity before any SharePoint data is
            // read.
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;

            SiteColumnEntity siteColumnEntity = (SiteColumnEntity)Entity;
            ReplicatorWebEntity rwEntity = (ReplicatorWebEntity)siteColumnEntity.ParentEntity;
            // SetSPField must already have been called; with no SPField, the reads of Id and Title
            // below throw.
            SPField spf = siteColumnEntity.GetSPField();

            // An existing EntityId is kept; the field's Id is only used when no id has been
            // assigned yet.
            if (siteColumnEntity.EntityId == Guid.Empty)
                siteColumnEntity.EntityId = spf.Id;


            siteColumnEntity.EntityName = spf.Title;

            // The costly Field wrapper is built only when the fill level asks for contents.
            if (OperationBase.TestFillContents(FillLevel))
            {
                Field field = FieldFactory.Create(OperationHost.Connection, rwEntity, spf);
                bool ignoreSiteColumnTitleChanges = false;
                Object settingValue;
                // False is passed as the default. The key is the name of the
                // IgnoreColumnTitleChanges enum member under the SiteColumnEvent handler settings.
                // The result is stored on the field wrapper.
                ignoreSiteColumnTitleChanges = OperationHost.TestSetting(ignoreSiteColumnTitleChanges, "Lorvevex.Replicator.EventHandlers.SiteColumnEvent", SiteColumnEventSettings.IgnoreColumnTitleChanges.ToString(),out settingValue);
                field.IgnoreColumnTitleChanges = ignoreSiteColumnTitleChanges;
                siteColumnEntity.Field = field;
            }
        }

        /// <summary>
        /// Returns a boolean if passed in event has conflict.
        /// </summary>
        /// <returns></returns>
        public override bool CheckForConflict(Int32 EventId, Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity ParentEntity, Entities.IEntity Entity)
        {
            // Never reports a conflict, so site column events always go ahead.
            return false;
        }

        /// <summary>
        ///     Implementation of <see cref="OperationBase.LockEntity"/>
        /// </summary>
        public override void LockEntity(Int32 EventId, Entities.IEntity ParentEntity, Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            // Any of these may be null; the branches below check before use.
            SiteColumnEntity oldEntity = (SiteColumnEntity)OldEntity;
            SiteColumnEntity newEntity = (SiteColumnEntity)NewEntity;
            SiteColumnEntity targetEntity = (SiteColumnEntity)TargetEntity;
            Guid lockGuid = ((ReplicatorWebEntity)ParentEntity).EntityId;
            string lockString = String.Empty;
            // Add and update events are locked the same way, because each lock call below covers
            // both event ids.
            if (EventId == (Int32)EventIds.WebEvents.SiteColumnAdd ||
                EventId == (Int32)EventIds.WebEvents.SiteColumnUpdate)
            {
                // With a target column, two names are locked: the internal name and the field Id
                // in "B" format, which wraps the GUID in braces. That makes four LockEntity calls
                // on the host.
                if (targetEntity != null)
                {
                    lockEntity(IgnoreEvent, ForceAdded, newEntity, targetEntity, lockGuid, targetEntity.InternalName);
                    lockEntity(IgnoreEvent, ForceAdded, newEntity, targetEntity, lockGuid, targetEntity.GetSPField().Id.ToString("B"));
                    return;
                }
                else if (newEntity != null)
                {
                    // Without a target, the new entity's internal name is used. If that is empty,
                    // the Field wrapper's Name is used instead.
                    lockString = newEntity.InternalName;
                    if (string.IsNullOrEmpty(lockString) && newEntity.Field != null)
                    {
                        lockString = (newEntity.Field as Brabefen.EntityOperations.SOM.FieldTypes.Field).Name; 
                    }
                }
                // If both the target and the new entity are null, an empty lock string is passed.
                lockEntity(IgnoreEvent, ForceAdded, newEntity, targetEntity, lockGuid, lockString);
            }
            else if (EventId == (Int32)EventIds.WebEvents.SiteColumnDelete)
            {
                // A delete locks only under the delete event id and by EntityName, not by internal
                // name. Any other event id takes no lock.
                if (oldEntity != null)
                {
                    lockString = oldEntity.EntityName;

                    this.OperationHost.LockEntity( EventId, lockGuid, lockString, IgnoreEvent, ForceAdded);
                }
            }
        }

        /// <summary>
        /// Locks one name under both the add and update event ids, whatever event triggered the
        /// call.
        /// </summary>
        private void lockEntity(bool IgnoreEvent, bool ForceAdded, SiteColumnEntity newSiteColumnEntity, SiteColumnEntity targetSiteColumnEntity, Guid lockGuid, string lockString)
        {
            this.OperationHost.LockEntity((Int32)EventIds.WebEvents.SiteColumnAdd, lockGuid, lockString, IgnoreEvent, ForceAdded);
            this.OperationHost.LockEntity((Int32)EventIds.WebEvents.SiteColumnUpdate, lockGuid, lockString, IgnoreEvent, ForceAdded);
        }


        /// <summary>
        ///     Implementation of <see cref="OperationBase.CreateEntity"/>
        /// </summary>
        public override IEntity CreateEntity(Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity ParentEntity)
        {
            SiteColumnEntity newSiteColumnEntity = (SiteColumnEntity)NewEntity;
            SiteColumnEntity addedSiteColumnEntity = null;
            ReplicatorWebEntity ParentWebEntity = (ReplicatorWebEntity)ParentEntity;
            SPField addedField = null;

            // The Field wrapper is what carries the column definition from the source.
            Field field = (Field)newSiteColumnEntity.Field;

            // A missing wrapper throws InvalidOperationException with the MISSING_ENTITY resource
            // text.
            if (field != null)
            {
                // An unsupported type is only traced, and only when verbose tracing is on.
                // addedField stays null, so the method returns null but still runs Unlock and the
                // second lock.
                if (field is UnsupportedField)
                {
                    if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                            "SiteColumnOperations"
                            , "CreateEntity"
                            , "Incoming field type is not supported on this version of SharePoint. Field name:" +
                              field.Name
                            , null);
                }
                else
                {
                    // SetContext must run before AddField so the wrapper knows the connection, web
                    // and host.
                    field.SetContext(OperationHost.Connection, ParentWebEntity, OperationHost);

                    // addedSiteColumnEntity is still null here, so this lock takes the no-target
                    // branch and uses the new entity's internal name or Field.Name.
                    LockEntity(
                        (Int32)EventIds.WebEvents.SiteColumnUpdate
                        , ParentWebEntity
                        , OldEntity
                        , NewEntity
                        , addedSiteColumnEntity
                        , true
                        , false);
                    field.AddField(ParentWebEntity);
                    // The added field is read back by internal name when one is known, otherwise
                    // through the collection indexer with the wrapper's EntityName.
                    if (!string.IsNullOrEmpty(newSiteColumnEntity.InternalName))
                    {
                        addedField = ParentWebEntity.GetSPWeb().Fields.GetFieldByInternalName(newSiteColumnEntity.InternalName);
                    }
                    else
                    {

                      addedField = ParentWebEntity.GetSPWeb().Fields[field.EntityName];
                    }
                    
                }
            }
            else
            {
                throw new InvalidOperationException(ResourceText.GetString("MISSING_ENTITY", "Site Column Field"));
            }

            // The returned entity wraps the SPField read back from the web, not the incoming
            // definition.
            if (addedField != null)
            {
                addedSiteColumnEntity = new SiteColumnEntity();
                addedSiteColumnEntity.SetSPField(ParentWebEntity, addedField);
            }
            OperationHost.Unlock();

            // This time a target entity exists, so the lock covers both the internal name and the
            // braced field Id. If the lookup failed, it falls back to the no-target branch again.
            LockEntity(
                       (Int32)EventIds.WebEvents.SiteColumnUpdate
                       , ParentWebEntity
                       , OldEntity
                       , NewEntity
                       , addedSiteColumnEntity
                       , true
                       , false);
            return addedSiteColumnEntity;
        }

        /// <summary>
        ///     Implementation of <see cref="OperationBase.UpdateEntity"/>
        /// </summary>
        public override IEntity UpdateEntity(Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity TargetEntity, bool IsNew)
        {
            // TargetEntity must not be null; its ParentEntity is read directly on the next lines.
            SiteColumnEntity UpdatedEntity = (SiteColumnEntity)NewEntity;
            SiteColumnEntity ColumnEntity = (SiteColumnEntity)TargetEntity;
            ReplicatorWebEntity ParentWebEntity = (ReplicatorWebEntity)TargetEntity.ParentEntity;
            Field field = (Field)UpdatedEntity.Field;

            if (field != null)
            {
                if (field is UnsupportedField)
                {
                    if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                            "SiteColumnOperations"
                            , "UpdateEntity"
                            , "Incoming field type is not supported on this version of SharePoint. Field name:" +
                              field.Name
                            , null);
                }
                else
                {
                    field.SetContext(OperationHost.Connection, ParentWebEntity, OperationHost);

                    try
                    {
                        // When IsNew is true the target column was just created, so UpdateField is
                        // skipped and the target is returned unchanged.
                        if (!IsNew)
                        {
                            field.UpdateField(ColumnEntity.GetSPField());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing update is logged and not rethrown. The caller still gets
                        // TargetEntity back as if it had succeeded.
                        Replicator.ReplicatorException.LogException(ex, "Updating Site Column", String.Empty, ReplicatorException.Level.Standard, true);
                    }
                }
            }
            else
            {
                // As in CreateEntity, a missing Field wrapper is a hard error.
                throw new InvalidOperationException(ResourceText.GetString("MISSING_ENTITY", "Site Column Field"));
            }
            return TargetEntity;
        }

        /// <summary>
        ///     Implementation of <see cref="OperationBase.DeleteEntity"/>
        /// </summary>
        public override void DeleteEntity(Entities.IEntity OldEntity, Entities.IEntity TargetEntity)
        {
            SiteColumnEntity SCEntity = (SiteColumnEntity)TargetEntity;

            // A null target is ignored, so deleting a column that was never found does nothing.
            if (SCEntity != null)
                SCEntity.Delete();
        }

        /// <summary>
        ///     Implementation of <see cref="OperationBase.CascadeEntity"/>
        /// </summary>
        public override void CascadeEntity(Int32 EventId, Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity TargetEntity, bool ForceAdd, String QueueSetName, Guid ClassificationId)
        {
            SiteColumnEntity TEntity = (SiteColumnEntity)TargetEntity;

            // Delete events are not queued again; only adds and updates cascade.
            if (EventId == (Int32)EventIds.WebEvents.SiteColumnDelete)
                return;

            // Unlock runs before the fresh lock, and IgnoreEvent is false here, unlike in
            // CreateEntity. The target must be non-null because its ParentEntity is passed as the
            // web.
            OperationHost.Unlock();
            LockEntity(EventId, TEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd);
            OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.WebEvents, EventId, String.Empty, ForceAdd, QueueSetName, ClassificationId);
        }

        /// <summary>
        /// The member name, turned into a string, is used as the setting key that FillEntity reads.
        /// </summary>
        public enum SiteColumnEventSettings
        {
            IgnoreColumnTitleChanges
        };
        #endregion
    }
}
