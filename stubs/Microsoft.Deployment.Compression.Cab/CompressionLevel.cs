// Stand-in for WiX DTF Microsoft.Deployment.Compression.CompressionLevel.
namespace Microsoft.Deployment.Compression
{
    /// <summary>
    /// How hard the archive is compressed; None stores the files as they are.
    /// </summary>
    public enum CompressionLevel
    {
        None = 0,
        Min = 1,
        Normal = 6,
        Max = 10
    }
}
