// Stand-in for the maker's TorteDex.Common library (not available): the number and enum text
// extensions that the KML export and the sensor configuration writer call.
using System;
using System.ComponentModel;
using System.Globalization;

namespace TorteDex.Common
{
    public static class NumberAndEnumExtensions
    {
        /// <summary>
        /// Culture-invariant text ('.' as decimal point, no grouping) that reads back to the same
        /// double.
        /// </summary>
        public static string ToUsaString(this double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string ToSensorString(this double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string ToSensorString(this float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value's [Description] text, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var attributes = field == null ? new object[0] : field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? ((DescriptionAttribute)attributes[0]).Description : name;
        }
    }
}
