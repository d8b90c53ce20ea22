/*
 * Access levels and engine affinities for KPI sets, each with an explicit numeric value.
 */
namespace Brabefen.Replicator.KPI
{
    public enum ReplicatorKPISetAccess
    {
        System = 0,
        CanDelete = 1,
        CanEdit = 2
    }

    public enum ReplicatorKPISetEngineAffinity
    {
        Utility = 0,
        All = 1
    }
}
