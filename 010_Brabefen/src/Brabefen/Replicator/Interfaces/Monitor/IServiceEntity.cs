/*
 * Settable record of a service: Guid id, AppId, name and active flag.
 */
using System;

namespace Brabefen.Replicator.Interfaces.Monitor
{
    public interface IServiceEntity
    {
        Guid ServiceId { get; set; }
        Guid AppId { get; set; }
        String ServiceName { get; set; }
        Boolean IsActive { get; set; }
    }

}
