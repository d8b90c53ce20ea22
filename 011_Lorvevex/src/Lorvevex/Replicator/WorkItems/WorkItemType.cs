namespace Lorvevex.Replicator.WorkItems
{
    /// <summary>
    /// The kind of a work item, stored by name in the WorkItemType column of the work list: the
    /// replication of a web application's packages to or from one server, or of one high priority
    /// package. Outbound and Inbound keep the numbers of ReplicationDirection.Outbound and ReplicationDirection.Inbound,
    /// which the work item KPI compares them with.
    /// </summary>
    public enum WorkItemType
    {
        Outbound = 0,
        Inbound = 1,
        HighPriority = 2
    }
}
