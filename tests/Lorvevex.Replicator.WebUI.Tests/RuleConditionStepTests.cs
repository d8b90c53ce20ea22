/*
 * Tests the rule wizard's file size step by subclassing it, filling its text boxes and operator
 * list directly, then calling SaveRuleData. The assertions check that the name, the operator and
 * both range limits land on the condition and its file size item. The operator list holds the
 * NumericOperators string values, so the selected text maps back to Between.
 */
using System;
using System.Web.UI.WebControls;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.RuleUserControls;
using Lorvevex.Replicator.Utilities;
using Xunit;

namespace Lorvevex.Replicator.WebUI.Tests
{
    public class RuleConditionStepTests
    {
        /// <summary>The file size step with the controls its markup declares.</summary>
        private class FileSizeStep : RuleConditionListItemFileSize_UC
        {
            public FileSizeStep(string name, string operatorText, string size, string min, string max)
            {
                txtName = new TextBox { Text = name };
                txtFileSize = new TextBox { Text = size };
                txtMinFileSize = new TextBox { Text = min };
                txtMaxFileSize = new TextBox { Text = max };
                lbSizeOperator = new DropDownList();
                // SelectedValue can only pick an item already in Items, so the list is filled
                // first.
                foreach (string text in new StringEnum(typeof(RuleConditionBase.NumericOperators)).GetStringValues())
                {
                    lbSizeOperator.Items.Add(text);
                }
                lbSizeOperator.SelectedValue = operatorText;
            }
        }

        /// <summary>
        /// The rule wizard's file size step: a range operator stores the two limits typed into the range boxes.
        /// </summary>
        [Fact]
        public void FileSizeStep_SavesRangeOperatorWithItsLimits()
        {
            RuleConditionListItemFileSize fileSize = new RuleConditionListItemFileSize();
            // The "old" name must be replaced by the name typed into the step.
            RuleCondition condition = new RuleCondition(Guid.NewGuid(), "old", fileSize);
            Rule rule = null;

            // The single size box is empty, so 1024 and 4096 can only come from the min and max
            // boxes.
            new FileSizeStep("Large files", "is between", "", "1024", "4096").SaveRuleData(null, ref rule, ref condition);

            Assert.Equal("Large files", condition.Name);
            Assert.Equal(RuleConditionBase.NumericOperators.Between, fileSize.Operator);
            Assert.Equal(1024L, fileSize.MinFileSize);
            Assert.Equal(4096L, fileSize.MaxFileSize);
        }
    }
}
