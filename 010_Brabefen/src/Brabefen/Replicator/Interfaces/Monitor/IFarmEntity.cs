/*
 * Settable record of a farm, tied to an application by AppId, holding its id, an integer type, an
 * active flag, names, CentralAdminURL, configuration database name and machine, and SP product,
 * version and build strings.
 */
using System;

namespace Brabefen.Replicator.Interfaces.Monitor
{
    public interface IFarmEntity
    {
        Guid FarmId { get; set; }
        int FarmType { get; set; }
        Guid AppId { get; set; }
        Boolean IsActive { get; set; }
        String FarmName { get; set; }
        String FarmFriendlyName { get; set; }
        String TopologyServerName { get; set; }
        String CentralAdminURL { get; set; }
        String SPVersion { get; set; }
        String ConfigDBPhysicalMachine { get; set; }
        String ConfigDBName { get; set; }
        String SPID { get; set; }
        String SPProduct { get; set; }
        String SPBuild { get; set; }
    }
}
