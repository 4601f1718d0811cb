/*
 * Parses a string as a boolean, falling back to a default when it can't.
 */
using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    public static class Extensions
    {
        public static bool ToBoolOrDefault(this string value, bool defaultValue = false)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            // Values such as "1" or "yes" give the default.
            if (!bool.TryParse(value.ToLower(), out bool result))
                return defaultValue;
            return result;
        }
    }
}
