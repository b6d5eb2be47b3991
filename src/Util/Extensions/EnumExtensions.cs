using System;
using System.ComponentModel;
using System.Reflection;

namespace Galroza.Util.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        ///     The value's [Description] text, or its name when it has none.
        /// </summary>
        public static string Description(this Enum value)
        {
            var name = value.ToString();
            // A combined flags value or an undefined number has no field of that name, so its
            // ToString text is returned.
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
