using System;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEvents;
using SharePoint = Microsoft.SharePoint;


namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// This class handles all events that revolve around a SharePoint file.
    /// </summary>
    internal class WebFileController : ReplicatorEventController
    {
        /// <summary>
        /// This method should extract entities that will be needed to forward the event. Should only
        /// use the SourceFilter and any entity needed to find the entities used for the third
        /// step of target entities.  All other work should be done at the FindTargets step.
        /// This function should not be called directly, but through the GetEntities method,
        /// since entities will only be extracted once.
        /// </summary>
        public override void ExtractEntities()
        {
            base.ExtractEntities();

            ReplicatorListItemEntity oldEntity = (ReplicatorListItemEntity)this.ControllerEvent.OldEntity;
            ReplicatorListItemEntity newEntity = (ReplicatorListItemEntity)this.ControllerEvent.NewEntity;

            WebReplicationMap currentMap = (WebReplicationMap)Event.ReplicationMap;
            // ForceAdd bypasses the creation-time threshold; otherwise the event must fall within
            // the threshold for the map's web.
            bool isInCreationRange = Event.SharePointEvent.ForceAdd || Event.checkCreationTime(currentMap.Web, Event.SharePointEvent.EventTime, this.Replicator.Settings.GeneralSettings.EntityCreateThreshold);

            if (isInCreationRange && Event.EventType == (int)WebFileEvent.Events.WebFileAdd && newEntity != null)
            {
                try
                {

                    // The non-short-circuit & evaluates both sides; both only read properties.
                    if (newEntity.FolderPath != null & newEntity.PlatformEntity != null)
                    {
                        SharePoint.SPFile file = (SharePoint.SPFile)newEntity.PlatformEntity;
                        if (file.ParentFolder != null)
                        {
                            // Files inside a list are checked against that list's creation time
                            // instead, overriding the web result.
                            if (file.ParentFolder.ParentListId != Guid.Empty)
                            {
                                ReplicatorListEntity parentlist = currentMap.Web.Lists[file.ParentFolder.ParentListId];

                                isInCreationRange = Event.SharePointEvent.ForceAdd || Event.checkCreationTime(parentlist, Event.SharePointEvent.EventTime, this.Replicator.Settings.GeneralSettings.EntityCreateThreshold);
                            }
                        }
                    }

                }
                catch
                {
                }
            }

            if (!isInCreationRange)
            {
                Event.MarkSystemSkipped(Lorvevex.Replicator.Utilities.ResourceText.GetString("SKIP_CREATION_THRESHOLD"));
            }
            else
            {
                long fileSize = -1;
                try
                {
                    // Left at -1 when there is no first attachment.
                    fileSize = newEntity.Attachments[0].FileSize;
                }
                catch
                { }

                bool skipFile = false;
                if (newEntity != null && newEntity.Customized != null)
                {
                    // Uncustomized files with no source path are not copied, presumably because
                    // they still match their definition on the target.
                    skipFile = ((newEntity.Customized.Value == false) && String.IsNullOrEmpty(newEntity.SourcePath));
                }


                if (skipFile)
                {
                    Event.MarkSystemSkipped(Lorvevex.Replicator.Utilities.ResourceText.GetString("FILE_HAS_NOT_BEEN_CUSTOMIZED"));
                }
            }
        }
    }
}
