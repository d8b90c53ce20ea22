using System;
using System.ComponentModel;
using System.Globalization;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// Shows an enum's members by their <see cref="StringValueAttribute"/> strings (for example "&lt;"
    /// for LessThan) and reads them back; members without a string value keep their names.
    /// </summary>
    public class StringEnumConverter : EnumConverter
    {
        public StringEnumConverter(Type type)
            : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Enum)
            {
                string stringValue = StringEnum.GetStringValue((Enum)value);
                if (stringValue != null)
                    return stringValue;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                object member = StringEnum.Parse(EnumType, (string)value);
                if (member != null)
                    return member;
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
