/*
 * Settable record of a group: Guid id, owning AppId, name and active flag.
 */
using System;

namespace Brabefen.Replicator.Interfaces.Monitor
{
    public interface IGroupEntity
    {
        Guid GroupId { get; set; }
        Guid AppId { get; set; }
        String GroupName { get; set; }
        Boolean IsActive { get; set; }

    }
    
}
