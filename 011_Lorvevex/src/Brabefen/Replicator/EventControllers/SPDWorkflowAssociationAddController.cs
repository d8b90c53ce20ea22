using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using SharePoint = Microsoft.SharePoint;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// This class controls events for SPD Workflows.
    /// </summary>
    internal class SPDWorkflowAssociationAddController : ReplicatorEventController
    {
        /// <summary>
        /// This method should find the actual target entities that will be updated when the
        /// event is serialized.  Should use the SourceFilter as well as entities used in
        /// ExtractEntities and FindParent to create the target entities.  When target entities
        /// are found, they should be stored in the object.
        /// This function should not be called directly, but through the GetEntities method,
        /// since target entities will only be found once.
        /// </summary>
        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
        }
    }
}
