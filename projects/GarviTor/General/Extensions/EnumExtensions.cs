using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace GarviTor.General.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The text of the value's [Description] attribute, or its name where it has none.
        /// </summary>
        public static string Description(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary>
        /// Sets value to the member whose description is the text; false, leaving value as it
        /// was, when none is.
        /// </summary>
        public static bool EnumValueFromDescription<T>(this string description, ref T value) where T : struct, Enum
        {
            foreach (var member in Enum.GetValues(typeof(T)).Cast<T>())
            {
                if (member.Description() == description)
                {
                    value = member;
                    return true;
                }
            }
            return false;
        }
    }
}
