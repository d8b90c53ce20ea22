// Stand-in for Enterprise Library Logging (Microsoft.Practices.EnterpriseLibrary.Logging); the project only imports its namespace and calls none of its members.
namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Entry point of the logging block. No line of the project calls a member of it, so it has none.
    /// </summary>
    public static class Logger
    {
    }
}
