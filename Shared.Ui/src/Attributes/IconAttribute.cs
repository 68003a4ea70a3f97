/*
 * Stores a string on enum fields and reads it back by reflection, returning an empty string when
 * the value's field carries none.
 */
using Shared.Ui.Enums;

namespace Shared.Ui.Attributes;

[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
public sealed class IconAttribute : Attribute
{
    public static string GetIconUnicode(FontAwesomeIcon icon)
    {
        // An undefined numeric value's ToString gives digits that match no member, so the lookup
        // falls through to the empty result.
        var memInfo = icon.GetType().GetMember(icon.ToString());
        if (memInfo is { Length: > 0 })
        {
            var attributes = memInfo[0].GetCustomAttributes(typeof(IconAttribute), false);
            if (attributes.Length > 0)
            {
                return ((IconAttribute)attributes[0]).Unicode;
            }
        }

        return string.Empty;
    }

    public IconAttribute(string unicode)
    {
        Unicode = unicode;
    }

    public string Unicode { get; }
}
