namespace ZaldeTec.Core.Extensions;

public static class EnumConverter
{
    /// <summary>
    /// Converts Enum object to another Enum, using enum name
    /// </summary>
    /// <typeparam name="TEnum">Enum to convert to</typeparam>
    /// <exception cref="ArgumentOutOfRangeException">Throws when error during conversion and provides help about available values</exception>
    public static TEnum ToEnum<TEnum>(this Enum sourceEnum) where TEnum : struct, System.Enum
    {
        // Matches by name, so the two enums may use different numeric values. A source value with
        // no name converts through its numeric string, which Enum.Parse accepts.
        try
        {
            TEnum result = Enum.Parse<TEnum>(sourceEnum.ToString());
            return result;
        }
        catch
        {
            // Any parse failure, including a name missing from TEnum, is rethrown with the list of
            // valid names.
            string availableValues = $"Valid values: {string.Join(", ", Enum.GetNames<TEnum>())}";
            throw new ArgumentOutOfRangeException(typeof(TEnum).Name, sourceEnum.ToString(), $"Cannot convert value {typeof(TEnum).Name}. {availableValues}");
        }
    }
}
