namespace Lorvevex.Replicator
{
    /// <summary>
    /// The status a connection (Server) is stored with.
    /// </summary>
    public static class ServerStatus
    {
        public enum ServerStatusType
        {
            Ready = 0
        }
    }
}
