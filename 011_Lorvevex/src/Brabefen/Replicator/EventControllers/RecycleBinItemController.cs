/*
 * Processes a SharePoint recycle bin item event. ExtractEntities reads the old entity from the
 * captured event, fills it if needed and uses it for the event description. FindParent then
 * narrows the parent to the item's list when the sub-event type is a list item. findListItemParent
 * casts OldEntity to a list item entity, so ExtractEntities must have run before FindParent.
 */
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using System;

namespace Brabefen.Replicator.EventControllers
{
	internal class RecycleBinItemController : ReplicatorUpdateEventController
	{
		#region Enums

		/// <summary>
		/// Values follow declaration order from zero, so FindParent compares
		/// ControllerEvent.SubEventType against 0 for ListItem.
		/// </summary>
		internal enum RecycleBinItemTypes
		{
			ListItem,
			List,
			Web
		}

		#endregion

		public RecycleBinItemController()
			: base()
		{
		}

        public override void FindParent()
        {
            base.FindParent();

            // Only list item events replace the parent found by the base call; list and web events
            // keep it.
            if (base.ControllerEvent.SubEventType == (int)RecycleBinItemTypes.ListItem)
                findListItemParent();
        }

        private void findListItemParent()
        {
            // The web comes from the parent container directly or from a folder's list. It stays
            // null for any other container type, and the resulting failure inside the try below
            // surfaces as UNABLE_TO_FIND_LIST.
            ReplicatorListItemEntity iListItemEntity = (ReplicatorListItemEntity)base.ControllerEvent.OldEntity;
            ReplicatorWebEntity iWebEntity = null;
            if (ParentContainer is ReplicatorWebEntity)
                iWebEntity = (ReplicatorWebEntity)ParentContainer;
            else if (ParentContainer is ReplicatorFolderEntity)
            {
                var iFolderEntity = (ReplicatorFolderEntity)ParentContainer;
                iWebEntity = iFolderEntity.ParentList.ParentWeb;
            }


            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemController::FindParent", "Start", Event.EventID);

            if (base.ControllerEvent.OldEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);

            // ListName is the key into the web's Lists collection. The web URL is captured only
            // for the error message, with an empty URL shown as "/".
            string iListServerRelativeUrl = iListItemEntity.ListName;
            string iWebServerRelativeUrl = string.Empty;

            // Any failure in this block, including no list under that name, is rethrown as a
            // ReplicatorException naming the list and web URL, with the original exception as
            // inner exception.
            try
            {
                iWebEntity.GetSPWeb().Lists.IncludeRootFolder = true;
                iWebServerRelativeUrl = iWebEntity.GetSPWeb().ServerRelativeUrl;
                if (iWebServerRelativeUrl.Length == 0)
                    iWebServerRelativeUrl = "/";
                var iList = new ReplicatorListEntity();
                iList.SetSPList(iWebEntity, iWebEntity.GetSPWeb().Lists[iListServerRelativeUrl]);
                // The resolved list becomes ParentEntity, replacing the container the base
                // FindParent found.
                ParentEntity = iList;    
            }
            catch (Exception ex)
            {
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_LIST",
                    new object[] { iListServerRelativeUrl, iWebServerRelativeUrl }), ex);
            }

            
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemController::FindParent", "End", Event.EventID);
        }

		public override void ExtractEntities()
		{
			if (EntityOperations == null)
				ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_OPERATIONS", new object[] { base.ControllerEvent.EventType }), false);

			ControllerEvent.SourceData = Event.SharePointEvent.SourceData;

			bool iRetrieveOldEntityFilled = false;
			base.ControllerEvent.OldEntity = base.Event.SharePointEvent.RetrieveOldEntity(this, out iRetrieveOldEntityFilled);

			// A missing old entity marks the event with an error instead of throwing, and the
			// null-guarded steps after this then do nothing.
			if (this.ControllerEvent.OldEntity == null)
			{
				string iMessage = string.Empty;
				string iDescription = base.Event.SharePointEvent.Description;

				if (this.ControllerEvent.OldEntity == null)
				{
					iMessage = ResourceText.GetString("MISSING_OLD_ENTITY");
				}
				else
				{
					iDescription = this.ControllerEvent.OldEntity.EntityName;
				}

				base.ControllerEvent.MarkError(iMessage, true, Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound);
			}

			// Filling runs only when the retrieval reports that the entity was not already filled.
			if (base.ControllerEvent.OldEntity != null && !iRetrieveOldEntityFilled)
				EntityOperations.FillEntity(base.ControllerEvent.OldEntity, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);

			if (base.ControllerEvent.OldEntity != null)
				Event.overrideDescription(EntityOperations.GenerateEntityDescription(base.ControllerEvent.OldEntity));
		}
	}
}
