/*
 * Declares three contracts for controls that load a rule, or a rule plus one of its conditions or
 * actions, into their fields and save the fields back. The save methods take ref parameters, so an
 * implementation may replace the object passed in as well as change it. RuleFinish_UC and
 * RuleMain_UC implement IRuleUserControl.
 */
using System.Resources;
using System.Data;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.ReplicationMaps;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.RuleUserControls
{
    public interface IRuleUserControl
    {
        void LoadRuleData(ReplicationMap Map, Rule Rule);
        void SaveRuleData(ReplicationMap Map, ref Rule Rule);
    }

    public interface IRuleConditionUserControl
    {
        void LoadRuleData(ReplicationMap Map, Rule Rule, RuleCondition Condition);
        void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref RuleCondition Condition);
    }

    public interface IRuleActionUserControl
    {
        void LoadRuleData(ReplicationMap Map, Rule Rule, RuleAction Condition);
        void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref RuleAction Condition);
    }
}
