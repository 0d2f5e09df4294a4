using System.ComponentModel;

namespace PriveRex.Utilities;

public static class EnumExtensions
{
    /// <summary>
    /// The text of the value's [Description], or its name when it has none.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        var attribute = field == null ? null : Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
        return attribute?.Description ?? value.ToString();
    }
}
