/*
 * Page deriving from ReplicatorPage whose only member is the field for its package details user
 * control.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class ReplicationPackageDetails : ReplicatorPage
    {
        protected ReplicationPackageDetails_UC ReplicationPackageDetails_UC1;
    }
}
