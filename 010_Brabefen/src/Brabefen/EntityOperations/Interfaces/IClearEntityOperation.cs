using Brabefen.Entities;

namespace Brabefen.EntityOperations.Interfaces
{
    /// <summary>
    /// Operations that can empty a container entity (a list) on the target.
    /// </summary>
    public interface IClearEntityOperation
    {
        IEntity ClearEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity);
    }
}
