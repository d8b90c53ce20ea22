/*
 * Provides workflow association operations whose base versions do nothing. On WSS30 GetHelper
 * returns this no-op base; on other versions it returns a subclass created by name from the
 * version-chosen assembly.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.Utilities
{
    public class WorkFlowHelper
    {
        internal static WorkFlowHelper GetHelper()
        {
            WorkFlowHelper helper = null;

            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                helper = (WorkFlowHelper)WSSVersionHelper.GetAssembly().CreateInstance("Brabefen.Replicator.WSS40.Utilities.WorkFlowHelper");
            }
            else
            {
                helper = new WorkFlowHelper();
            }

            return helper;
        }

        /// <summary>
        /// The base implementations are empty, so on WSS30 each of these calls has no effect.
        /// </summary>
        public virtual void DeleteWorkflowAssociation(SPWeb Web, SPWorkflowAssociation Association)
        {
        }

        public virtual void UpdateWorkflowAssociation(SPContentType ContentType, SPWorkflowAssociation Association)
        {
        }

        public virtual void AddWorkflowAssociation(SPContentType ContentType, SPWorkflowAssociation Association)
        {
        }

        public virtual void RemoveWorkflowAssociation(SPContentType ContentType, SPWorkflowAssociation Association)
        {
        }
    }
}
