// Stand-in for the plug-in loader's library (BepInEx): turns values into the config file's text
// and back, with the invariant culture.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return string.Empty;
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(string)) return Escape((string)value);
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            // Types other than bool, string and formattable values fall back to ToString here, and
            // ConvertToValue falls back to Convert.ChangeType, unlike BepInEx, which throws
            // InvalidOperationException for a type that has no registered converter.
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s) => s.Replace("\\t", "\t").Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
    }
}
