using Brabefen.Replicator.Entities;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
	public partial class Field
	{
		/// <summary>
		/// The field's value as a rule condition compares it: its text, or an empty string when
		/// the field has no value. Field types with their own notation override this.
		/// </summary>
		public virtual string GetRuleValueToCompare(ReplicatorListItemEntity ListItem)
		{
			return Value == null ? string.Empty : Value.ToString();
		}
	}
}
