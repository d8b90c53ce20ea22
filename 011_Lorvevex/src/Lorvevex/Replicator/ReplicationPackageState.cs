/*
 * Package build stages from Unknown at 0 to Complete at 5, with Invalid at -1.
 */
namespace Lorvevex.Replicator
{
    public enum ReplicationPackageState
    {
        Invalid = -1,
        Unknown = 0,
        SourceSignatures = 1,
        NeedListBuilt = 2,
        RetrieveSourceDataBlocks = 3,
        SourceDataBlocks = 4,
        Complete = 5
    }
}
