using System;

namespace Lorvevex.Replicator.Utilities
{
	/// <summary>
	/// Custom attribute to associate an arbitrary string with an enumerated value.
	/// </summary>
	public class StringValueAttribute : System.Attribute
	{
		private string _value;

		/// <summary>
		/// The value is fixed at construction; there is no setter.
		/// </summary>
		public StringValueAttribute(string value)
		{
			_value = value;
		}

		public string Value { get { return _value; } }
	}
}
