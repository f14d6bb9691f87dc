using System;
using System.ComponentModel;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's [Description] text, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attribute != null ? attribute.Description : value.ToString();
        }

        /// <summary>
        /// The descriptions of every flag set in a [Flags] value, joined by separator; the zero member's when none is set.
        /// </summary>
        public static string GetFlagDescription(this Enum value, string separator)
        {
            var set = Enum.GetValues(value.GetType()).Cast<Enum>().Distinct()
                .Where(f => Convert.ToUInt64(f) != 0 && value.HasFlag(f)).Select(f => f.GetDescription()).ToList();
            return set.Count > 0 ? string.Join(separator, set) : value.GetDescription();
        }
    }
}
