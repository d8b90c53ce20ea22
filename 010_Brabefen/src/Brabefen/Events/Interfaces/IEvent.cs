namespace Brabefen.Events.Interfaces
{
    /// <summary>
    /// A captured event, as <c>IConnection.RetrieveEvent</c> hands it back; callers cast it to the
    /// event class of their platform.
    /// </summary>
    public interface IEvent
    {
    }
}
