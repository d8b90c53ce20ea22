/*
 * Maps SharePoint version names to major version numbers, with Unknown at -1.
 */
namespace Lorvevex.Replicator
{
    public enum SharePointMajorVersion
    {
        Unknown = -1,
        WSS2 = 6,
        WSS3 = 12,
        WSS4 = 14,
        MSF15 = 15,
        WSS16 = 16
    }
}
