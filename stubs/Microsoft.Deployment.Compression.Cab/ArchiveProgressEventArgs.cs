// Stand-in for WiX DTF Microsoft.Deployment.Compression.ArchiveProgressEventArgs (the type of CabInfo.Pack's progress handler).
using System;

namespace Microsoft.Deployment.Compression
{
    /// <summary>
    /// Progress of a pack or unpack; this stand-in raises no progress events.
    /// </summary>
    public class ArchiveProgressEventArgs : EventArgs
    {
    }
}
