namespace Brabefen.Replicator.EntityMappers.Events
{
    /// <summary>
    /// Sub event codes of workflow association events: the mapper sets one on a received event
    /// from the kind of association, and the code picks the controller and operations for it
    /// (see EventControllerFactory: 0 list, 1 content type, 2 SharePoint Designer list workflow).
    /// Codes without an entry of their own fall back to sub event 0.
    /// </summary>
    public enum WorkflowEvents
    {
        ADD_TASK_LIST = 0,
        ADD_CT = 1,
        ADD_SITE_LIST = 2,
        ADD_SITE = 3,
        ADD_SITE_CT = 4,
        ADD_DECLARATIVE_WORKFLOW_ASSOCIATION = 5
    }
}
