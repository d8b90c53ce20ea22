/*
 * Extends list item replication with two form fields stored on the item. When filling, the stored
 * form list id and content type id become a list title and a content type name. When updating,
 * those names are looked up on the target item's own web and written back as ids. The item is then
 * saved with SystemUpdate.
 */
using System;
using System.Web.Services.Protocols;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM;

public class NintexFormListItemOperations : ListItemOperations
{
    public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
    {
        base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
        // The form fields are read only at contents level and only when the platform object is an
        // SPListItemVersion. With any other platform object they stay unset.
        if (OperationBase.TestFillContents(FillLevel))
        {
            var nintexEntity = (NintexFormListItemEntity)Entity;
            if (nintexEntity.PlatformEntity != null && nintexEntity.PlatformEntity is SPListItemVersion)
            {
                var item = ((SPListItemVersion)nintexEntity.PlatformEntity).ListItem;
                // Any failure here, such as a missing field, a malformed GUID or a missing list or
                // content type, is logged and the fill goes on. FormListName may already be set
                // when the content type lookup fails.
                try
                {
                    SPList list = item.ParentList.ParentWeb.Lists[new Guid(item["FormListId"].ToString())];
                    nintexEntity.FormListName = list.Title;
                    SPContentType contentType = list.ContentTypes[new SPContentTypeId(item["FormContentTypeId"].ToString())];
                    nintexEntity.FormListContentType = contentType.Name;
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogErrorException(ex);
                }
            }
        }
    }


    /// <summary>
    /// The base update runs first. The form ids are then rewritten on the target item, with the
    /// list GUID in the braced "B" format.
    /// </summary>
    public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
    {
        TargetEntity = base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
        var nintexEntity = (NintexFormListItemEntity)TargetEntity;
        NintexFormListItemEntity nintexFormListItemEntity = (NintexFormListItemEntity)NewEntity;
        // When FormListName is null, both id fields are left unchanged, but the item is still
        // saved below.
        if (nintexFormListItemEntity.FormListName != null)
        {
            nintexEntity.GetSPListItem()["FormListId"] = (nintexEntity.GetSPListItem()).ParentList.ParentWeb.Lists[nintexFormListItemEntity.FormListName].ID.ToString("B");
            nintexEntity.GetSPListItem()["FormContentTypeId"] = (nintexEntity.GetSPListItem()).ParentList.ParentWeb.Lists[nintexFormListItemEntity.FormListName].ContentTypes[nintexFormListItemEntity.FormListContentType].Id.ToString();
        }
        // SystemUpdate(false) saves the field changes without creating a new item version.
        nintexEntity.GetSPListItem().SystemUpdate(false);

        return TargetEntity;
    }

}
