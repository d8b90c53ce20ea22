namespace Brabefen.Replicator.EntityMappers.Events
{
    /// <summary>
    /// Event codes that the entity mappers test an event against besides the codes of the event
    /// classes.
    /// </summary>
    public enum ControllerEventType
    {
        /// <summary>
        /// A declarative (SharePoint Designer) workflow added. No capture of this product raises it
        /// yet; the code follows the workflow association codes 4000 to 4002.
        /// </summary>
        ADD_DECLARATIVE_WORKFLOW = 4003
    }
}
