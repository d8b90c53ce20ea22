// Stand-in for the IIS BITS server extension interop (bitsmgr, IBITSExtensionSetup); the replicator only switches BITS uploads on for a virtual directory.
namespace BitsMgrInterop
{
    /// <summary>
    /// Server-side BITS settings of one IIS virtual directory, reached through the metabase path the
    /// factory was given.
    /// </summary>
    public interface IBITSExtensionSetup
    {
        void EnableBITSUploads();
    }
}
