/*
 * Tests and converts the text values that servers report into booleans and doubles. Each Is method
 * is the non-throwing check for its Parse partner.
 */
using System.Globalization;

namespace TelneDor.OPC.Core
{
    /// <summary>
    /// Parses the text values that OPC servers report.
    /// </summary>
    public static class EventLogHelper
    {
        public static bool IsBoolean(string value)
        {
            return bool.TryParse(value, out _);
        }

        public static bool ParseBoolean(string value)
        {
            return bool.Parse(value);
        }

        public static bool IsDouble(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        public static double ParseDouble(string value)
        {
            // The invariant culture reads "1.5" and "2e3" on any locale. It rejects "1,5" and
            // thousands separators, which Float does not allow.
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
