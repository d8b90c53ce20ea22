/*
 * Abstract base for SharePoint entity operations. It declares the fill, conflict, lock, create,
 * update, delete and cascade steps that subclasses implement, and holds the IEntityOperationHost
 * those subclasses use for locks and events. Static helpers decide whether a fill level asks for
 * contents, and getContext resolves the owning site and web from a site, web or list parent. A
 * short FillEntity overload requests a full contents fill.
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

public abstract class OperationBase : IEntityOperation
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, until the OperationHost setter is
    /// called.
    /// </summary>
    private IEntityOperationHost _operationHost;

    public IEntityOperationHost OperationHost
    {
        get
        {
            return _operationHost;
        }
        set
        {
            _operationHost = value;
        }
    }

    public abstract void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData);

    public abstract bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity);

    public abstract void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded);

    public abstract IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity);

    public abstract IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew);

    public abstract void DeleteEntity(IEntity OldEntity, IEntity TargetEntity);

    public abstract void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId);

    public OperationBase()
    {
    }

    public OperationBase(IEntityOperationHost OperationHost)
    {
        _operationHost = OperationHost;
    }

    /// <summary>
    /// Masks the entity's level with the selected level; a result equal to Ids counts as not
    /// selected.
    /// </summary>
    protected static bool TestFill(EntityFillLevel EntityFillLevel, EntityFillLevel SelectedEntityFillLevel)
    {
        return (EntityFillLevel & SelectedEntityFillLevel) != EntityFillLevel.Ids;
    }

    /// <summary>
    /// Because Full short-circuits in the overload below, this returns true whenever Contents is
    /// set in the level and false otherwise.
    /// </summary>
    public static bool TestFillContents(EntityFillLevel EntityFillLevel)
    {
        return TestFillContents(EntityFillLevel, ContentEntityFillLevel.Full, ContentEntityFillLevel.Full);
    }

    /// <summary>
    /// Contents must be set in the fill level. ContentEntityFillLevel.Full passes at once. Otherwise
    /// every selected custom flag must be present, so for example flags 0b0110 against a selection
    /// of 0b0010 gives true.
    /// </summary>
    protected static bool TestFillContents(EntityFillLevel EntityFillLevel, Enum EntityCustomFillLevelFlag, Enum SelectedCustomFillLevel)
    {
        if ((EntityFillLevel & EntityFillLevel.Contents) != EntityFillLevel.Contents)
        {
            return false;
        }
        // Full of ContentEntityFillLevel is accepted before the type check, so it passes even when
        // the selection is a different enum type.
        if (EntityCustomFillLevelFlag is ContentEntityFillLevel && (ContentEntityFillLevel)EntityCustomFillLevelFlag == ContentEntityFillLevel.Full)
        {
            return true;
        }
        if (EntityCustomFillLevelFlag.GetType() != SelectedCustomFillLevel.GetType())
        {
            throw new ArgumentException(ResourceText.GetString("ENTITY_CUSTOM_FILL_LEVEL_TYPES_DONT_MATCH"));
        }
        // Each value is parsed back from its name and cast to int, which needs the enum's
        // underlying type to be int. Combined flags such as "A, B" parse as well.
        int entityFlags = (int)Enum.Parse(EntityCustomFillLevelFlag.GetType(), EntityCustomFillLevelFlag.ToString());
        int selectedFlags = (int)Enum.Parse(SelectedCustomFillLevel.GetType(), SelectedCustomFillLevel.ToString());
        return (entityFlags & selectedFlags) == selectedFlags;
    }

    /// <summary>
    /// An empty or null property name raises ArgumentNullException. A null value raises a
    /// replicator error that names the property.
    /// </summary>
    protected void testProperty(object Value, string PropertyName)
    {
        if (string.IsNullOrEmpty(PropertyName))
        {
            throw new ArgumentNullException("PropertyName");
        }
        if (Value == null)
        {
            ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_PROCEED_MISSING_PROPERTY_VALUE", PropertyName), false);
        }
    }

    /// <summary>
    /// Only checks that both parents are present and returns null whenever it returns.
    /// </summary>
    public virtual IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
    {
        if (ParentEntity == null)
        {
            ReplicatorException.ThrowException(ResourceText.GetString("CANT_FIND_PARENT"), false);
        }
        if (OldEntity == null)
        {
            ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);
        }
        return null;
    }

    /// <summary>
    /// A site parent yields a new web entity over the site's root web. A web parent must be a
    /// ReplicatorWebEntity, because of the cast, and a list parent supplies its web and that web's
    /// site. A null parent matches no branch and fails in the last branch when its type is read.
    /// </summary>
    public static void getContext(IEntity ParentEntity, ref ReplicatorSiteEntity ParentSite, ref ReplicatorWebEntity ParentWeb)
    {
        if (ParentEntity is ReplicatorSiteEntity)
        {
            ParentSite = (ReplicatorSiteEntity)ParentEntity;
            SPWeb rootWeb = ParentSite.GetSPSite().RootWeb;
            ParentWeb = new ReplicatorWebEntity();
            ParentWeb.SetSPWeb(ParentSite, ParentSite.GetSPSite().RootWeb);
        }
        else if (ParentEntity is IWebEntity)
        {
            ParentWeb = (ReplicatorWebEntity)ParentEntity;
            ParentSite = ParentWeb.ParentSite;
        }
        else if (ParentEntity is ReplicatorListEntity)
        {
            ReplicatorListEntity replicatorListEntity = (ReplicatorListEntity)ParentEntity;
            ParentWeb = replicatorListEntity.ParentWeb;
            ParentSite = ParentWeb.ParentSite;
        }
        else
        {
            ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", ParentEntity.GetType().Name, string.Empty), false);
        }
    }

    /// <summary>
    /// By default an entity is described by its name alone.
    /// </summary>
    public virtual string GenerateEntityDescription(IEntity Entity)
    {
        return Entity.EntityName;
    }

    /// <summary>
    /// Fills at the given level with ContentEntityFillLevel.Full and no additional data, so
    /// TestFillContents passes whenever FillLevel includes Contents.
    /// </summary>
    public void FillEntity(IEntity Entity, EntityFillLevel FillLevel)
    {
        FillEntity(Entity, FillLevel, ContentEntityFillLevel.Full, string.Empty);
    }
}
