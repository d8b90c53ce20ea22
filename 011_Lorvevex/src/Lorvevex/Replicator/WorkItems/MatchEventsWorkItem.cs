/*
 * Matches pending replicator events on publish servers and turns the matched events into packages.
 * Instances come from Create, which picks the class for the detected SharePoint version. If
 * WebAppId is Guid.Empty, Process walks all publish servers; otherwise it handles only the one
 * WebAppId names. A run with no replicator events loaded disposes the replicator and returns at
 * once. Errors from matching or packaging are logged per publish server under the
 * CreatePackageWorkItem label, so one failing server does not stop the others.
 */
using System;
using System.Reflection;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WorkItems
{
    public class MatchEventsWorkItem : WorkItem
    {
        #region Constructors (3) 

        /// <summary>
        /// Factory used in place of the constructors. For any major version other than WSS30 it
        /// creates a type by its full name from the assembly that WSSVersionHelper supplies and
        /// casts it to this class. For WSS30 it returns this class itself. Assembly.CreateInstance
        /// returns null when the type is not found, so the result can be null.
        /// </summary>
        internal static MatchEventsWorkItem Create()
        {
            MatchEventsWorkItem objWorkItem = null;
           

            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                Assembly objAssembly = WSSVersionHelper.GetAssembly();
                objWorkItem = (MatchEventsWorkItem)objAssembly.CreateInstance("Brabefen.Replicator.WSS40.WorkItems.MatchEventsWorkItem");
            }
            else
            {
                objWorkItem = new MatchEventsWorkItem();

            }

            return objWorkItem;
        }

        /// <summary>
        /// Protected, so only Create and derived classes can build an instance without a WorkList.
        /// </summary>
        protected MatchEventsWorkItem()
        {
        }

        public MatchEventsWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList) { }
        
        #endregion Constructors 

        #region Methods (1) 

        // Public Methods (1) 

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Work Item", "Start");
            }

            Lorvevex.Replicator.Replicator objReplicator = new Lorvevex.Replicator.Replicator();
            // Returning here skips the using block, so the replicator is disposed explicitly on
            // this path.
            if (objReplicator.ReplicatorEventsList.Count == 0)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Work Item", "No events loaded");
                }
                objReplicator.Dispose();
                return;
            }

            using (objReplicator)
            {
                if (this.WebAppId == Guid.Empty)
                {
                    foreach (PublishServer objPublishServer in objReplicator.PublishServers)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.PushThreadContextId(objPublishServer.ID.ToString());
                            GeneralSettings.TraceExecution("Start Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                        }

                        // Disabled servers are only traced. Enabled servers that are not valid are
                        // passed over by continue.
                        if (objPublishServer.Enabled)
                        {
                            if (objPublishServer.IsValid == false)
                                continue;

                            try
                            {
                                // Matching runs first. CreatePackages follows only when the
                                // connection is a SOM Connection; for any other connection type
                                // the conditional access skips it.
                                objPublishServer.Connection.MatchEvents();
                                (objPublishServer.Connection as Brabefen.Connections.SOM.Connection)?.CreatePackages(); // and packages the matched events
                            }
                            catch (Exception exception)
                            {
                                Brabefen.Replicator.ReplicatorException.LogException(exception, "CreatePackageWorkItem");
                            }
                        }

                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("End Publish Server", objPublishServer.Name, objPublishServer.Enabled.ToString());
                            GeneralSettings.PopThreadContextId();
                        }
                    }
                }
                else
                {
                    // Unlike in the loop, neither this lookup nor the Name access below sits
                    // inside a try. An error here propagates once the using block has disposed the
                    // replicator.
                    PublishServer objPublishServer = objReplicator.PublishServers.GetPublishServerByID(this.WebAppId);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Create Package Work Item", "Start Single Publish Server - " + objPublishServer.Name, objPublishServer.Enabled.ToString(), objPublishServer.ID);
                    }
                    if (objPublishServer.Enabled && objPublishServer.IsValid)
                    {
                        try
                        {
                            objPublishServer.Connection.MatchEvents();
                            (objPublishServer.Connection as Brabefen.Connections.SOM.Connection)?.CreatePackages(); // and packages the matched events
                        }
                        catch (Exception exception)
                        {
                            Brabefen.Replicator.ReplicatorException.LogException(exception, "CreatePackageWorkItem");
                        }
                    }
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Create Package Work Item", "End Single Publish Server - " + objPublishServer.Name);
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        } 

        #endregion Methods 
    }
}
