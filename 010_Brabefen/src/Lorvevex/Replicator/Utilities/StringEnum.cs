using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lorvevex.Replicator.Utilities
{
	/// <summary>
	/// Reads the <see cref="StringValueAttribute"/> strings of an enum's members, and finds a member from its string.
	/// </summary>
	public class StringEnum
	{
		private Type _enumType;

		/// <summary>
		/// Creates a StringEnum over the given enum type.
		/// </summary>
		public StringEnum(Type enumType)
		{
			if (!enumType.IsEnum)
				throw new ArgumentException(String.Format("Supplied type must be an Enum.  Type was {0}", enumType.ToString()));
			_enumType = enumType;
		}

		/// <summary>
		/// The string values of all the enum's members that have one, in declaration order.
		/// </summary>
		public string[] GetStringValues()
		{
			List<string> values = new List<string>();
			foreach (FieldInfo fi in _enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				StringValueAttribute[] attrs = fi.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
				if (attrs.Length > 0)
					values.Add(attrs[0].Value);
			}
			return values.ToArray();
		}

		/// <summary>
		/// The string value of an enum member, or null when it has none.
		/// </summary>
		public static string GetStringValue(Enum value)
		{
			FieldInfo fi = value.GetType().GetField(value.ToString());
			if (fi == null)
				return null;
			StringValueAttribute[] attrs = fi.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
			return attrs.Length > 0 ? attrs[0].Value : null;
		}

		/// <summary>
		/// The member of <paramref name="type"/> whose string value is <paramref name="stringValue"/>, or null when none is.
		/// </summary>
		public static object Parse(Type type, string stringValue)
		{
			return Parse(type, stringValue, false);
		}

		/// <summary>
		/// The member of <paramref name="type"/> whose string value is <paramref name="stringValue"/>, or null when none is.
		/// </summary>
		public static object Parse(Type type, string stringValue, bool ignoreCase)
		{
			foreach (FieldInfo fi in type.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				StringValueAttribute[] attrs = fi.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
				if (attrs.Length > 0 && String.Compare(attrs[0].Value, stringValue, ignoreCase) == 0)
					return Enum.Parse(type, fi.Name);
			}
			return null;
		}
	}
}
