/*
 * Holds content type names as static readonly strings; unlike const values, they are read at run
 * time rather than copied into calling assemblies.
 */
namespace Lorvevex.Replicator
{
    public sealed class WorkflowContentTypes
    {
        public static readonly string Document = "Document";
        public static readonly string WorkflowTask = "Workflow Task";
        public static readonly string OfficeSharepointWFTask = "Office SharePoint Server Workflow Task";
        public static readonly string CustomContentType = "Custom Content Types";
        public static readonly string ParentType = "SharePoint Server Workflow Task";
    }
}
