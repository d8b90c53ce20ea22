/*
 * Settable record of an application: Guid id, name and active flag.
 */
using System;

namespace Brabefen.Replicator.Interfaces.Monitor
{
    public interface IApplicationEntity
    {
        Guid AppId { get; set; }
        Boolean IsActive { get; set; }
        String ApplicationName { get; set; }
    }
    
}
