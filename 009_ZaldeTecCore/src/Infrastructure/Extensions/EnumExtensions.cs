using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace ZaldeTec.Core.Infrastructure.Extensions;


public static class EnumExtensions
{
    /// <summary>
    /// Gets an attribute on an enum field value
    /// </summary>
    /// <typeparam name="T">The type of the attribute you want to retrieve</typeparam>
    /// <param name="value">The enum value</param>
    /// <returns>The attribute of type T that exists on the enum value</returns>
    /// <example>string desc = myEnumVariable.GetAttribute&lt;DescriptionAttribute&gt;().Description;</example>
    public static T? GetAttribute<T>(this Enum value) where T : Attribute
    {
        // value must be a named member. An undefined value has no member, so [0] throws. Only the
        // first attribute of type T is returned, and inherited attributes are not searched.
        var type = value.GetType();
        var name = value.ToString();
        var field = type.GetMember(name)[0];
        var customAttributes = field.GetCustomAttributes(typeof(T), false);
        if (customAttributes.Length == 0)
        {
            return default;
        }

        return (T)customAttributes[0];
    }

    public static IEnumerable<T>? GetAttributes<T>(this Enum value) where T : Attribute
    {
        ArgumentNullException.ThrowIfNull(value);

        var type = value.GetType();
        var name = value.ToString();
        // Single throws unless exactly one member matches the name. No attributes gives an empty
        // sequence.
        var f = type.GetMember(name).Single();
        return f.GetCustomAttributes<T>(false);
    }

    /// <summary>
    /// Gets the description.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns></returns>
    /// <exception cref="System.ArgumentException">null</exception>
    public static string GetDescription(this Enum value)
    {
        if (value is null)
        {
            throw new ArgumentException("null", nameof(value));
        }

        var field = value.GetType().GetField(value.ToString());
        // Falls back to the member name, or to the number for an undefined value, when there is no
        // DescriptionAttribute.
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }

    /// <summary>
    /// Gets the dimension by string.
    /// </summary>
    /// <param name="stringValue">The string value.</param>
    /// <returns>ZaldeTec.Core.Enums.DataConfigs.DimensionType</returns>
    /// <exception cref="System.ArgumentException">null or empty</exception>
    public static DimensionType GetDimensionByString(string stringValue)
    {
        if (string.IsNullOrEmpty(stringValue))
        {
            throw new ArgumentException("null or empty", nameof(stringValue));
        }

        // Matches descriptions case-insensitively, or names where no description exists. No match
        // returns default(DimensionType), the value 0.
        return Enum.GetValues(typeof(DimensionType)).Cast<DimensionType>()
                    .FirstOrDefault(e => e.GetDescription().Equals(stringValue, StringComparison.OrdinalIgnoreCase)
            );
    }

    /// <summary>
    /// Gets the type of the measure by string.
    /// </summary>
    /// <param name="stringValue">The string value.</param>
    /// <returns>ZaldeTec.Core.Enums.DataConfigs.MeasureType</returns>
    /// <exception cref="System.ArgumentException">null or empty</exception>
    public static MeasureType GetMeasureTypeByString(string stringValue)
    {
        if (string.IsNullOrEmpty(stringValue))
        {
            throw new ArgumentException("null or empty", nameof(stringValue));
        }

        // Same lookup rules as GetDimensionByString. No match returns default(MeasureType), the
        // value 0.
        return Enum.GetValues(typeof(MeasureType)).Cast<MeasureType>()
                    .FirstOrDefault(e => e.GetDescription().Equals(stringValue, StringComparison.OrdinalIgnoreCase)
            );
    }

    /// <summary>
    /// Gets the type of the json config by string.
    /// </summary>
    /// <param name="stringValue">The string value.</param>
    /// <returns>ZaldeTec.Core.Enums.DataConfigsAdditional.CustomValuesConfigType</returns>
    /// <exception cref="System.ArgumentException">null or empty</exception>
    public static CustomValuesConfigType GetCustomValuesConfigTypeByString(string stringValue)
    {
        if (string.IsNullOrEmpty(stringValue))
        {
            throw new ArgumentException("null or empty", nameof(stringValue));
        }

        // Same lookup rules. No match returns default(CustomValuesConfigType), the value 0.
        return Enum.GetValues(typeof(CustomValuesConfigType)).Cast<CustomValuesConfigType>()
                    .FirstOrDefault(e => e.GetDescription().Equals(stringValue, StringComparison.OrdinalIgnoreCase)
            );
    }

    /// <summary>
    /// Gets the visible values.
    /// </summary>
    public static IEnumerable<TEnum> GetVisibleValues<TEnum>() where TEnum : Enum
    {
        // Keeps the declaration order of Enum.GetValues and drops only hidden members.
        return Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Where(IsVisible);
    }

    private static bool IsVisible<TEnum>(TEnum value) where TEnum : Enum
    {
        var field = typeof(TEnum).GetField(value.ToString());
        var display = field?.GetCustomAttribute<DisplayAttribute>();
        // A member is hidden only when a DisplayAttribute has AutoGenerateField false. A member
        // without DisplayAttribute stays visible.
        return !(!display?.AutoGenerateField ?? false);
    }
}
