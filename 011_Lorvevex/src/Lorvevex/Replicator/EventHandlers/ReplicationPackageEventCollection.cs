/*
 * Loads, prepares and carries the events of one replication package. Rows come from the database
 * through a DAL call, and loadArray turns each row into a ReplicationPackageEvent. When real
 * events are needed, it looks up the SharePoint event and attaches a controller chosen by event
 * type, sub type, platform and SharePoint major version. loadControllers then runs validation and
 * entity extraction through each controller, and marks each event as error, skipped or saved; if
 * no event is still packaged, the package is marked as not needed. Later passes (preProcessEvents,
 * PreQueueReplicationPackage, postSerializetEvent) walk the same ArrayList and call further
 * controller steps. The typed dataset stays in _dsReplicationPackageEvents for saving. The parent
 * package is taken from the base parent object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;
using Brabefen;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Serialization;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities.Databases;

using UTIL = Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.EventHandlers
{
    /// <summary>
    /// Marked Serializable, but the dataset, the cached package and the child containers are
    /// NonSerialized. After deserialization they are null until rebuildParentChain, createNewRow or
    /// mergeWithExisting sets them again, or until the ReplicationPackage getter re-reads the
    /// parent.
    /// </summary>
    [Serializable]
    public class ReplicationPackageEventCollection : DatabaseCollection, Brabefen.Entities.IEntity
    {
        #region Constants
        /// <summary>
        /// Gives each row in loadArray, and each event in loadControllers, up to three attempts:
        /// retryLoop 0, 1 and 2. The final failure handling runs only when retryLoop &gt;= 2, so a
        /// failure on attempt 0 or 1 simply loops and tries the whole step again.
        /// </summary>
        private const int LOAD_EVENT_MAX_RETRY_COUNT = 3;
        #endregion

        #region Constructors

        /// <summary>
        /// The parent passed here must be a ReplicationPackage, because the ReplicationPackage
        /// property casts _ParentObject to that type and most methods read it. LoadEventState is
        /// only stored.
        /// </summary>
        internal ReplicationPackageEventCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, bool LoadEventState)
            : base(Replicator, Database, ParentObject)
        {
            _loadEventState = LoadEventState;
        }

        #endregion

        #region Internal Methods/Properties

        /// <summary>
        /// The setter casts to ReplicationPackageEventsDS, so assigning any other DataSet type
        /// throws InvalidCastException; null passes through and clears the dataset.
        /// </summary>
        internal override DataSet collectionDataSet
        {
            get { return _dsReplicationPackageEvents; }
            set { _dsReplicationPackageEvents = ((ReplicationPackageEventsDS)(value)); }
        }

        /// <summary>
        /// The container is an ArrayList, and addObject and the indexer rely on that by casting it
        /// to IList.
        /// </summary>
        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        /// <summary>
        /// Retrieve the rows from the database using a DAL method.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            // The using block disposes the DAL right after the fetch. Rows are scoped by the
            // package ID and the ID of the package's publish server, and the returned dataset
            // replaces any earlier one.
            using (ReplicationPackagesDAL repDAL = new ReplicationPackagesDAL(Replicator, this.ReplicatorDatabase))
            {
                _dsReplicationPackageEvents = repDAL.GetAllReplicationEvents(this.ReplicationPackage.PackageID, this.ReplicationPackage.PublishServer.ID);
            }
        }

        /// <summary>
        /// After the base load, walks the ReplicationPackageEvents table row by row, builds one
        /// event object per row under the retry loop, and appends it to the container. Errors that
        /// survive the retries are recorded on the event rather than thrown, except KeyReplacement
        /// errors and events that allow retry, which escape this method.
        /// </summary>
        internal override void loadArray()
        {
            base.loadArray();

            // Declared outside the row loop and reassigned in the controller branch for each row,
            // right before it is attached to that row's event.
            Brabefen.Replicator.EventControllers.IReplicatorEventController eventController = null;

            foreach (ReplicationPackageEventsDS.ReplicationPackageEventsRow repPackageEventRow in _dsReplicationPackageEvents.ReplicationPackageEvents)
            {
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::LoadArray", "StartEvent", repPackageEventRow.EventID);
                ReplicationPackageEvent repPackageEvent = null;
                // repPackageEvent is declared before this loop, so a value built by a failed
                // attempt is still present when the final failure handling runs. It is overwritten
                // on the next successful attempt.
                for (int retryLoop = 0; retryLoop < LOAD_EVENT_MAX_RETRY_COUNT; retryLoop++)
                {
                    try
                    {
                        // With only base event types, the connection lookup and controller are
                        // skipped entirely; the event gets a null first argument and no
                        // controller.
                        if (this.ReplicationPackage.OnlyBaseEventTypes == true)
                        {
                            // no need to get the actual SharePointEvent, use base type
                            repPackageEvent = new ReplicationPackageEvent(null, this, repPackageEventRow, false);
                        }
                        else
                        {
                            //need to get the actaul SharePointEvent and create corresponding data structure
                            Event sharepointEvent = null;
                            // A KeyNotFoundException is swallowed here so that a missing
                            // SharePoint event leaves sharepointEvent null. That reaches the error
                            // branch below, instead of being retried as a failure.
                            try
                            {
                                // The result is cast to Event; an object of another type throws
                                // InvalidCastException, which the generic handler below retries.
                                sharepointEvent = (Event)((ReplicationPackage.PublishServer.Connection).RetrieveEvent(repPackageEventRow.EventID,
                                    this.ReplicationPackage.ConnectionEventsLocation));
                            }
                            catch (KeyNotFoundException)
                            {
                            }

                            if (sharepointEvent != null)
                            {
                                // The event container is validated only when this side is not the
                                // source packager of the package.
                                if (this.ReplicationPackage.LocalStatus != PackageStatus.SourcePackager && sharepointEvent != null)
                                {
                                    sharepointEvent.ValidateEventContainer();
                                }

                                // Get the controller type by checking both the EventTypeId and the SubEventTypeId to identify the correct controller
                                eventController = EventControllerFactory.GetEventController(sharepointEvent.EventTypeId, sharepointEvent.SubEventTypeId, sharepointEvent.PublishServer.Connection.PlatformName, Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major.ToString());
                                // The controller is given the replicator before the event class is
                                // built from it.
                                eventController.Replicator = this.Replicator;
                                // The replicator event definition is looked up by the row's Event
                                // column, which is a different column from EventID.
                                ReplicatorEvent repEvent = this.Replicator.ReplicatorEventsList.GetEventByID(repPackageEventRow.Event);

                                // The event class comes from the replicator event definition,
                                // using the controller just created and the fetched SharePoint
                                // event.
                                repPackageEvent = repEvent.GetReplicationPackageEventClass(eventController, this.ReplicationPackage.OnlyBaseEventTypes,
                                                                                    sharepointEvent, this, repPackageEventRow, false);
                                // If controller does not exist - Throw an Exception
                                if (repPackageEvent == null)
                                {
                                    // Raises a ReplicatorException, which the handler below treats
                                    // like any other replicator error: retried or finally marked
                                    // error or skipped.
                                    ReplicatorException.ThrowException(UTIL.ResourceText.GetString("UNABLE_TO_DETERMINE_EVENTHANDLER"), false);
                                }

                                // Attaching the controller here is what lets loadControllers and
                                // the later passes call controller methods on this event.
                                repPackageEvent.Controller = eventController;

                                // After all the initialisation - initialise the parent connection and the parent service
                                Brabefen.Entities.IEntity parentEntity = null;
                                // The parent context is the source web's entity when there is one,
                                // otherwise the source site's. With neither, null is passed.
                                if (sharepointEvent.SourceWeb != null)
                                    parentEntity = sharepointEvent.SourceWeb.Entity;
                                else if (sharepointEvent.SourceSite != null)
                                    parentEntity = sharepointEvent.SourceSite.Entity;
                                eventController.SetParentContext(sharepointEvent.PublishServer.Connection, parentEntity);
                            }
                            else
                            {
                                // When the SharePoint event is missing, a plain event is created
                                // and marked as an outbound error. It is still added to the
                                // collection, and no retry happens.
                                repPackageEvent = new ReplicationPackageEvent(null, this, repPackageEventRow, false);
                                repPackageEvent.MarkError(ResourceText.GetString("SHAREPOINT_EVENT_DOES_NOT_EXIST"), true, ReplicationDirection.Outbound);
                            }
                        }

                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::LoadArray", String.Format("EventStatus: {0}", repPackageEvent.Status), repPackageEventRow.EventID);

                        // Success ends the retries for this row.
                        break;
                    }
                    catch (ReplicatorException ex)
                    {
                        // KeyReplacement errors are not retried or recorded; they leave loadArray
                        // at once and stop the rest of the rows from loading.
                        if (ex.Number == ReplicatorException.ErrorNumber.KeyReplacement)
                        {
                            throw ex;
                        }
                        // Final handling runs on the last attempt, or on the first failure whose
                        // RetryAllowed is false. For example, RetryAllowed false on attempt 0 is
                        // handled right away, with no second attempt.
                        if (retryLoop >= (LOAD_EVENT_MAX_RETRY_COUNT - 1) || ex.RetryAllowed == false)
                        {
                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Rep Exception Caught - Retry done", ex.Message, null);

                            // If the failure came before any event object was built, a plain one
                            // is created so the row still shows up with its status.
                            if (repPackageEvent == null)
                            {
                                repPackageEvent = new ReplicationPackageEvent(null, this, repPackageEventRow, false);
                            }

                            // Error-level exceptions mark the event as an outbound error; any
                            // other level marks it system-skipped with the exception message.
                            if (ex.ExceptionLevel == ReplicatorException.Level.Error)
                            {
                                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Mark Error", string.Empty, null);

                                repPackageEvent.MarkError(ex, ReplicationDirection.Outbound);
                            }
                            else
                            {
                                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Mark Skipped", string.Empty, null);

                                repPackageEvent.MarkSystemSkipped(ex.Message, true);
                            }
                            break;
                        }
                    }
                    catch (Exception genericException)
                    {
                        // Non-replicator exceptions are retried silently until the third attempt;
                        // only then is the event marked.
                        if (retryLoop >= (LOAD_EVENT_MAX_RETRY_COUNT - 1))
                        {
                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Exception Caught - Retry Done", genericException.Message, null);

                            if (repPackageEvent == null)
                            {
                                repPackageEvent = new ReplicationPackageEvent(null, this, repPackageEventRow, false);
                            }
                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Mark Error", string.Empty, null);

                            bool defaultMarkExceptionAsError = false;

                            // When the event allows retry, it is marked for retry and the original
                            // exception is rethrown, which ends loadArray. A failure inside
                            // MarkRetry is swallowed, so the original exception is the one that
                            // escapes.
                            if (repPackageEvent.IsRetryAllowed)
                            {
                                try
                                {
                                    repPackageEvent.MarkRetry(genericException.Message);
                                }
                                catch
                                {
                                    defaultMarkExceptionAsError = true;
                                }

                                throw;
                            }
                            else
                            {
                                // Events that do not allow retry are marked as outbound errors and
                                // kept in the collection.
                                defaultMarkExceptionAsError = true;
                            }

                            if (defaultMarkExceptionAsError)
                            {
                                repPackageEvent.MarkError(genericException, ReplicationDirection.Outbound);
                            }

                            break;
                        }
                    }
                }
                // Events are added in row order, including those marked error or skipped.
                if (repPackageEvent != null)
                {
                    this.addObject(repPackageEvent);
                    if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::LoadArray", "Event added to collection", repPackageEvent.EventID.ToString());
                }
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::LoadArray", "EndEvent", repPackageEventRow.EventID);

            }
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection::LoadArray", "End");
        }
        /// <summary>
        /// Runs the controller steps for each loaded event, in container order, and tracks whether
        /// any event is still packaged afterward. It reads the Controller that loadArray attached,
        /// so it must run after loadArray.
        /// </summary>
        internal void loadControllers()
        {
            //initialise flag that keeps track on if the total number of contents is greter than 0 
            bool totalContentsGreaterThanZero = false;

            foreach (ReplicationPackageEvent repPackageEvent in this)
            {
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::LoadControllers", "StartEvent", String.Format("Status:{0}", repPackageEvent.Status), repPackageEvent.EventID.ToString());

                for (int retryLoop = 0; retryLoop < LOAD_EVENT_MAX_RETRY_COUNT; retryLoop++)
                {
                    try
                    {
                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - loadControllers: repPackageEvent.Status?", repPackageEvent.Status.ToString(), null);
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - loadControllers: repPackageEvent.SharePointEvent == nul", (repPackageEvent.SharePointEvent == null).ToString(), null);
                        }
                        // The continue re-enters the retry loop, which reaches this same check on
                        // each pass until the three attempts run out. The net effect is that an
                        // error event, or one with no SharePoint event, is left as it is.
                        if (repPackageEvent.Status == EventStatus.Error || repPackageEvent.SharePointEvent == null)
                        {
                            continue;
                        }

                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - loadControllers: repPackageEvent.IsPackaged?", repPackageEvent.IsPackaged.ToString(), null);

                        // IsPackaged is read again after each controller call, so a call that
                        // changes it stops the later steps for that event.
                        if (repPackageEvent.IsPackaged)
                        {
                            // As in loadArray, the event container is validated only when this
                            // side is not the source packager.
                            if (this.ReplicationPackage.LocalStatus != PackageStatus.SourcePackager && repPackageEvent.SharePointEvent != null)
                            {
                                repPackageEvent.SharePointEvent.ValidateEventContainer();
                            }

                            // An event whose type is disabled is marked system-skipped and none of
                            // the controller steps run.
                            if (repPackageEvent.Type.Enabled == false)
                            {
                                repPackageEvent.MarkSystemSkipped(ResourceText.GetString("EVENT_DISABLED"));
                            }
                            else
                            {
                                // An event that is already skipped skips validation and
                                // extraction, but it can still be marked saved below if it remains
                                // packaged.
                                if (repPackageEvent.Status != EventStatus.Skipped)
                                {
                                    repPackageEvent.Controller.ValidateEvent();
                                    if (repPackageEvent.IsPackaged)
                                    {
                                        if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo) try { Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Data Extraction", "Start - Load State Call", repPackageEvent.EventDescription, repPackageEvent.EventID, repPackageEvent.EventType); }
                                            catch { }

                                        repPackageEvent.Controller.ExtractEntities();

                                        if (repPackageEvent.IsPackaged)
                                        {
                                            // Pre-serialization through the entity mapper happens
                                            // only for ControllerEvent objects in a full-XML
                                            // package whose controller has a mapper.
                                            if (repPackageEvent is ControllerEvent &&
                                                this.ReplicationPackage.Format == PackageFormat.XML_Full &&
                                                repPackageEvent.Controller.EntityMapper != null)
                                            {
                                                repPackageEvent.Controller.EntityMapper.PreSerialize((ControllerEvent)repPackageEvent);
                                            }

                                            // Runs in this order after extraction: cascade
                                            // settings, source info, then queuing any additional
                                            // events the controller requires.
                                            repPackageEvent.setCascadeSettings();
                                            repPackageEvent.setSourceInfo();
                                            repPackageEvent.Controller.QueueAdditionalEvents();

                                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo) try { Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Data Extraction", "End - Load State Call", repPackageEvent.EventDescription, repPackageEvent.EventID, repPackageEvent.EventType); }
                                                catch { }
                                        }
                                    }
                                }
                                if (repPackageEvent.IsPackaged)
                                {
                                    // Every event still packaged after the steps above is marked
                                    // saved with false.
                                    repPackageEvent.MarkSaved(false);
                                }
                            }
                        }
                        // Success ends the retries for this event.
                        break;
                    }
                    catch (ReplicatorException ex)
                    {
                        // As in loadArray, KeyReplacement errors escape immediately and stop the
                        // remaining events.
                        if (ex.Number == ReplicatorException.ErrorNumber.KeyReplacement)
                        {
                            throw ex;
                        }
                        // The final handling matches loadArray's, but no new event object is
                        // needed because the event already exists in the container.
                        if (retryLoop >= (LOAD_EVENT_MAX_RETRY_COUNT - 1) || ex.RetryAllowed == false)
                        {
                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Rep Exception Caught - Retry done", ex.Message, null);

                            if (ex.ExceptionLevel == ReplicatorException.Level.Error)
                            {
                                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Mark Error", string.Empty, null);

                                repPackageEvent.MarkError(ex, ReplicationDirection.Outbound);
                            }
                            else
                            {
                                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Mark Skipped", string.Empty, null);

                                repPackageEvent.MarkSystemSkipped(ex.Message, true);
                            }

                            break;
                        }
                    }
                    catch (Exception genericException)
                    {
                        if (retryLoop >= (LOAD_EVENT_MAX_RETRY_COUNT - 1))
                        {
                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Exception Caught - Retry Done", genericException.Message, null);

                            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - Mark Error", string.Empty, null);

                            bool defaultMarkExceptionAsError = false;

                            // A retryable event is marked for retry and the exception is rethrown
                            // out of loadControllers. Events after it are not processed, and the
                            // not-needed check below does not run.
                            if (repPackageEvent.IsRetryAllowed)
                            {
                                try
                                {
                                    repPackageEvent.MarkRetry(genericException.Message);
                                }
                                catch
                                {
                                    defaultMarkExceptionAsError = true;
                                }

                                throw;
                            }
                            else
                            {
                                defaultMarkExceptionAsError = true;
                            }

                            if (defaultMarkExceptionAsError)
                            {
                                repPackageEvent.MarkError(genericException, ReplicationDirection.Outbound);
                            }


                            break;
                        }
                    }
                }

                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - loadControllers: repPackageEvent.IsPackaged?", repPackageEvent.IsPackaged.ToString(), null);

                // A single event that is still packaged is enough to keep the package needed.
                if (repPackageEvent.IsPackaged)
                {
                    totalContentsGreaterThanZero = true;
                }
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::LoadControllers", "EndEvent", String.Format("Status:{0}", repPackageEvent.Status), repPackageEvent.EventID.ToString());
            }

            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Packaging", "ReplicationPackageEventCollection - loadControllers: replicationNeeded?", totalContentsGreaterThanZero.ToString(), null);

            //No entities to replicate, mark the replication package as not needed
            if (!totalContentsGreaterThanZero)
            {
                // Also reached for an empty collection, because the flag starts false and the loop
                // never sets it.
                this.ReplicationPackage.MarkReplicationNotNeeded(string.Empty, false);
            }
        }
        /// <summary>
        /// Appends to the ArrayList with no check for duplicates or type, so the order of calls is
        /// the order of the collection.
        /// </summary>
        internal override void addObject(BaseObject Object)
        {
            IList objectCollection;
            objectCollection = ((IList)(this.collectionContainer));
            objectCollection.Add(Object);
        }
        /// <summary>
        /// Writes the dataset back only when updates are allowed and a dataset exists. The dataset
        /// returned by the DAL replaces the field, and base.saveState runs in every case.
        /// </summary>
        internal override void saveState()
        {
            if (this.IsUpdateOK && _dsReplicationPackageEvents != null)
            {
                using (ReplicationPackagesDAL repDAL = new ReplicationPackagesDAL(Replicator, this.ReplicatorDatabase))
                {
                    _dsReplicationPackageEvents = repDAL.UpdateReplicationPackageEvents(_dsReplicationPackageEvents);
                }
            }
            base.saveState();
        }
        /// <summary>
        /// Read-only positional access. An index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException from the ArrayList, and a non-event entry throws
        /// InvalidCastException.
        /// </summary>
        public ReplicationPackageEvent this[int index]
        {
            get { return ((ReplicationPackageEvent)(((IList)(this.collectionContainer))[index])); }
        }
        /// <summary>
        /// Creates the dataset on first use. In ADO.NET, NewRow gives a row with the table schema
        /// but does not add it to the table.
        /// </summary>
        internal override System.Data.DataRow createNewRow()
        {
            if (_dsReplicationPackageEvents == null)
                _dsReplicationPackageEvents = new ReplicationPackageEventsDS();

            return _dsReplicationPackageEvents.ReplicationPackageEvents.NewReplicationPackageEventsRow();
        }
        /// <summary>
        /// Reads the dataset directly, so it throws NullReferenceException while no dataset has
        /// been loaded or created.
        /// </summary>
        internal override System.Data.DataTable Table
        {
            get { return _dsReplicationPackageEvents.ReplicationPackageEvents; }
        }
        /// <summary>
        /// Linear scan that returns the first event with a matching ID. Guid.Empty, or an ID that
        /// no event has, ends in the CANT_FIND_EVENT ReplicatorException; it never returns null.
        /// </summary>
        public ReplicationPackageEvent GetEventByID(Guid EventID)
        {
            if (EventID != Guid.Empty)
            {
                foreach (ReplicationPackageEvent repEvent in this)
                {
                    if (repEvent.EventID == EventID)
                        return repEvent;
                }
            }

            throw new Brabefen.Replicator.ReplicatorException(UTIL.ResourceText.GetString("CANT_FIND_EVENT"));
        }
        public ReplicationPackage ReplicationPackage
        {
            // Property Created to enhance readability
            // of the code
            get
            {
                // The parent is cast on first read and cached. Once the cache is set, it is
                // returned even after Dispose has cleared _ParentObject.
                if (_replicationPackage == null)
                    _replicationPackage = (ReplicationPackage)_ParentObject;

                return _replicationPackage;
            }
            internal set { _replicationPackage = value; }
        }

        /// <summary>
        /// Preprocessing steps for all repPackEvents
        /// </summary>
        internal void preProcessEvents(PublishServer PublishServer, ReplicationQueueItem QueueItem, Brabefen.Entities.IEntity ParentContainer)
        {
            // For each packaged event, runs six controller steps in this order: set the parent
            // context, pre-process, find the parent, find the target entity, set the item owner,
            // and save items. An exception from any step ends that event's steps, and the loop
            // moves on to the next event.
            foreach (ReplicationPackageEvent repPackageEvent in this)
            {
                if (repPackageEvent.IsPackaged)
                {
                    try
                    {
                        repPackageEvent.Controller.SetParentContext(PublishServer.Connection, ParentContainer);
                        repPackageEvent.Controller.PreProcessEvent(PublishServer, QueueItem, false, false);
                        repPackageEvent.Controller.FindParent();
                        repPackageEvent.Controller.FindTargetEntity(false);
                        repPackageEvent.Controller.SetItemOwner();
                        repPackageEvent.Controller.SaveItems();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Events with no controller (for example, those built as base types) are skipped. A
        /// failure in pre-process validation is logged to the package history and the error log,
        /// and the loop continues with the next event.
        /// </summary>
        internal void PreQueueReplicationPackage(PackageConnection Connection)
        {
            foreach (ReplicationPackageEvent repPackageEvent in this)
            {
                if (repPackageEvent.Controller != null)
                {
                    try
                    {
                        repPackageEvent.Controller.PreProcessValidateEvent();
                    }
                    catch (Exception ex)
                    {
                        this.ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.Error, PackageStatus.Error, ResourceText.GetString("ERROR_PREPROCESS_EVENT", new object[] { repPackageEvent.EventDescription, ex.Message }), null);
                        ReplicatorException.LogErrorException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Packaged events get the controller's post-serialize step, and every event, packaged or
        /// not, is then marked as transferring.
        /// </summary>
        internal void postSerializetEvent(PackageConnection Connection)
        {
            foreach (ReplicationPackageEvent repPackageEvent in this)
            {
                if (repPackageEvent.IsPackaged)
                {
                    repPackageEvent.Controller.PostSerializeEvent(Connection);
                }
                repPackageEvent.MarkTransferring();
            }
        }

        /// <summary>
        /// Restores the package reference, which is not serialized, before touching the events.
        /// Entries are iterated as object because the container can hold
        /// SerializationErrorPlaceHolder entries; those are passed over. Each real event gets its
        /// parent chain rebuilt and its PackageID synced to the package.
        /// </summary>
        internal override void rebuildParentChain(BaseObject ParentObject)
        {
            base.rebuildParentChain(ParentObject);

            this.ReplicationPackage = (ReplicationPackage)ParentObject;

            foreach (object repEvent in this)
            {
                if (!(repEvent is SerializationErrorPlaceHolder))
                {
                    ((ReplicationPackageEvent)repEvent).rebuildParentChain(this);
                    ((ReplicationPackageEvent)repEvent).PackageID = this.ReplicationPackage.PackageID;
                }
            }
        }
        internal XmlElement saveToXml(XmlDocument XmlDoc, string XmlNamespace, string ElementName)
        {
            // The root element is always named Events, with the rep prefix in the given namespace.
            XmlElement rootElement = XmlDoc.CreateElement("rep", "Events", XmlNamespace);

            foreach (ReplicationPackageEvent repEvent in this)
            {
                // The package format, cast to short, is passed as the schema version, and contents
                // are always included.
                XmlElement eventElement = repEvent.SaveToXML(XmlDoc, XmlNamespace, string.Empty, (short)(int)this.ReplicationPackage.Format, true);
                rootElement.AppendChild(eventElement);
            }
            return rootElement;
        }
        /// <summary>
        /// Each child element becomes a ControllerEvent, whatever event class produced it.
        /// </summary>
        internal void loadXML(XmlElement Element)
        {
            foreach (XmlElement el in Element.ChildNodes)
            {
                ReplicationPackageEvent repEvent = new ControllerEvent();
                // The parent chain is rebuilt before LoadXML so that the event can reach this
                // collection and its package while it loads.
                repEvent.rebuildParentChain(this);
                repEvent.LoadXML(el, true, null);
                this.addObject(repEvent);
            }

            // Marks the collection refreshed only after all children have been added.
            this.markRefreshed();
        }

        internal override void mergeWithExisting(DatabaseCollection CollectionToMerge)
        {
            base.mergeWithExisting(CollectionToMerge);
            // After the base merge, the other collection's dataset is adopted. It must be a
            // ReplicationPackageEventsDS, or the cast throws.
            _dsReplicationPackageEvents = ((ReplicationPackageEventsDS)CollectionToMerge.collectionDataSet);
        }

        protected override void Dispose(bool Disposing)
        {
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::Dispose", "Start");
            // Base disposal and dropping the parent reference happen only on a call made before
            // _disposed is set, and only when Disposing is true. _disposed is set on every call.
            if (!_disposed)
            {
                if (Disposing)
                {
                    base.Dispose(Disposing);
                    // Clearing the parent reference does not clear the cached _replicationPackage.
                    _ParentObject = null;
                }
            }
            _disposed = true;
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceVerbose)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ReplicationPackageEventCollection::Dispose", "Start");
        }

        #endregion
        #region Brabefen.Entities.IEntity Methods
        /// <summary>
        ///   Serializes this ReplicationPackageEventCollection into xml.
        /// </summary>
        /// <param name="XmlDoc">The doc.</param>
        /// <param name="XmlNamespace">The namespace.</param>
        /// <param name="ElementName">Ignored.</param>
        /// <param name="SchemaVersion"> The schema.</param>
        /// <param name="SaveContents">Boolean value that determines if the custom field types contents should be included.</param>
        /// <returns></returns>
        public System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // XML output for this collection goes through saveToXml above; this interface method
            // throws on every call.
            throw new NotSupportedException();
        }

        /// <summary>
        ///   Loads this ReplicationPackageEventCollection from the specified xml element.
        /// </summary>
        /// <param name="Element">The element.</param>
        /// <param name="LoadContents">If set to <c>true</c> then load the contents.</param>
        public void LoadXML(System.Xml.XmlElement Element, bool LoadContents, Brabefen.Entities.IEntityFactory EntityFactory)
        {
            // XML input for this collection goes through loadXML above; this interface method
            // throws on every call.
            throw new NotSupportedException();
        }
        #endregion

        #region Brabefen.Entities.IEntity Properties

        #region Brabefen.Entities.IEntity Properties
        /// <summary>
        ///   Gets \ sets the ID of this entity.
        /// </summary>
        /// <value>The ID for the entity as a <see cref="T:System.Guid"/>.</value>
        public Guid EntityId
        {
            // Of the IEntity properties here, only Url, UILocale and ChildContainers hold values;
            // every other property throws NotSupportedException when read or written.
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the name for this entity.
        /// </summary>
        /// <value>The name of the entity as a <see cref="T:System.String"/>.</value>
        public string EntityName
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the url for this entity.
        /// </summary>
        /// <value>The URL of the entity as a <see cref="T:System.String"/>.</value>
        public string Url
        {
            // A plain auto-property whose backing field is not marked NonSerialized, so its value
            // travels with serialization.
            get;
            set;
        }

        /// <summary>
        ///   Gets \ sets the repository ID containing the entity. The can be used by the connection to scope the GUID in cases where
        ///   the platform uses int IDs internally.
        /// </summary>
        /// <value>The repository ID as a <see cref="T:System.String"/>.</value>
        public string RepositoryId
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the current load status of the entity.
        /// </summary>
        /// <value>The load status as an <see cref="T:Brabefen.FillLevel"/>.</value>
        public Brabefen.Entities.EntityFillLevel FillLevel
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        ///   Gets \ sets the current content fill level of the entity.
        /// </summary>
        /// <value>The load status as an <see cref="T:Enum"/>.</value>
        public Enum ContentFillLevel
        {
            get
            {
                throw new NotSupportedException();
            }            
            set
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        ///   Gets \ sets the name of the author for this entity.
        /// </summary>
        /// <value>The name of the entity's author as a <see cref="T:System.String"/>.</value>
        public string Author
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   gets \ sets the name of the last editor of this entity.
        /// </summary>
        /// <value>The name of the entity's editor as a <see cref="T:System.String"/>.</value>
        public string Editor
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the date this entity was first created.
        /// </summary>
        /// <value>The date the entity was created as a <see cref="T:System.DateTime"/>.</value>
        public DateTime Created
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the date this entity was last modified.
        /// </summary>
        /// <value>The date the entity was last modified as a <see cref="T:System.DateTime"/>.</value>
        public DateTime Modified
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets or sets the parent entity.
        /// </summary>
        /// <value>The parent entity as a <see cref="T:Brabefen.Entities.IEntity"/>.</value>
        public Brabefen.Entities.IEntity ParentEntity
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the list of child containers for this entity. The ChildContainers that an entity contains depends on the entity type.
        /// 
        ///   <para>For example, a ListItem would have an empty list because it is an item that will be the content in a location
        ///   container.  IList's would have the default ListFolders which are the DefaultItems, FieldDefault, CheckedOutFiles and FormServerTemplates.
        ///   Web's would have a list of all of the IList's in the Web to which they apply.</para>
        /// </summary>
        /// <value>An array of <see cref="T:Brabefen.IEntity"/> which contains all the child containers for this entity.</value>
        public Brabefen.Entities.IEntity[] ChildContainers
        {
            // Backed by a NonSerialized field, so the value is null after deserialization until it
            // is set again.
            get { return _childContainers; }
            set { _childContainers = value; }
        }

        /// <summary>
        ///   Gets \ sets the RespositoryID where this entities parent resides. The can be used by the connection
        ///   to scope the GUID in cases where the platform uses int IDs internally.
        /// </summary>
        /// <value>The repository ID of this entities parent entity as a <see cref="T:System.String"/>.</value>
        public string ParentRepositoryId
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets the type of logical container the entity belongs to.
        /// </summary>
        /// <value>The logical container type as a <see cref="P:Brabefen.LogicalContainerType">LogicalContainerType</see>.</value>
        public Brabefen.Entities.LogicalContainerType LogicalContainerType
        {
            // Read-only, and throws for every caller.
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the root-relative URL of the entity.
        /// </summary>
        /// <remarks>
        ///   The root relative url is the url of the entity from the root of the server.
        ///   For example, in SharePoint this url would be root object relative to the ServerRelativeUrl, 
        ///   this unique identifier would be often used by the connection when getting and scoping an entity.
        /// </remarks>
        /// <value>The root-relative url as a <see cref="T:System.String"/>.</value>
        public string RootRelativeUrl
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets a boolean value that indicates if the entity type can have child entities such as a SharePoint web.
        /// </summary>
        /// <value>Returns true if entity instances of it's class can have children, otherwise it returns false.</value>
        public bool IsContainer
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets a boolean value that indicates if the entity is an anchor point in the entity tree.
        /// </summary>
        /// <value>Returns true if a connection stops at this entity to it can no longer navigate up the tree.</value>
        public bool IsAnchorPoint
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///   Gets \ sets the locale for the current thread.
        /// </summary>
        /// <value>The UI locale as a <see cref="T:System.Int32"/>.</value>
        public int UILocale
        {
            // Like Url, a plain auto-property that is kept by serialization.
            get;
            set;
        }
        #endregion
        #endregion

        #region Fields

        /// <summary>
        /// Filled by retrieveRowsFromDB, createNewRow or mergeWithExisting, and replaced after each
        /// save. Not serialized.
        /// </summary>
        [NonSerialized]
        private ReplicationPackageEventsDS _dsReplicationPackageEvents;
        /// <summary>
        /// Cache for the ReplicationPackage property, reset by rebuildParentChain or the internal
        /// setter.
        /// </summary>
        [NonSerialized]
        private ReplicationPackage _replicationPackage;
        [NonSerialized]
        private Brabefen.Entities.IEntity[] _childContainers;
        [NonSerialized]
        private static List<Int32> _forcedSubEventIds = new List<int> { 15 };
        [NonSerialized]
        private static List<Int32> _forcedEventIds = new List<int> { 970, 980 };
        /// <summary>
        /// Set once in the constructor. Unlike the fields above it, it is kept by serialization.
        /// </summary>
        private bool _loadEventState;
        #endregion
    }
}
