/*
 * Reads an enum value's member name and its DescriptionAttribute text, falling back to the name
 * when no description is present.
 */
namespace SimFlightPath
{
    using System;
    using System.ComponentModel;
    using System.Reflection;

    public static class EnumExtensions
    {
        /// <summary>
        /// Enum.GetName gives null when the value equals no named member, such as a combined or
        /// out-of-range value.
        /// </summary>
        public static String GetName(this Enum e) => Enum.GetName(e.GetType(), e);

        public static String GetDescription(this Enum e)
        {
            String name = e.GetName();
            // An undefined value has no field to inspect, so null is passed on.
            if (name == null)
            {
                return null;
            }

            FieldInfo field = e.GetType().GetField(name);
            if (field == null)
            {
                return name;
            }

            String description = (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute))
        is DescriptionAttribute attribute)
        ? attribute.Description
        : null;
            // Falls back to the member name when the field has no DescriptionAttribute.
            return description ?? name;
        }
    }
}
