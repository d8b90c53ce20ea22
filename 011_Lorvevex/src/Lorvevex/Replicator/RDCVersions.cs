namespace Lorvevex.Replicator
{
    /// <summary>
    /// Remote Differential Compression manifest versions stored with a connection; the numbers are
    /// those Replicator.RDCVersion reports (0 when the version cannot be determined).
    /// </summary>
    public enum RDCVersions
    {
        /// <summary>
        /// RDC v1 of the Windows 2003 operating system, the version a new connection starts with.
        /// </summary>
        Windows = 2
    }
}
