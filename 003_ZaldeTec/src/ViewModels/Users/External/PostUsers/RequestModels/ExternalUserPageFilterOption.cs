/*
 * Wraps a value with a HasValue flag, so a filter operand that is present but equals default, such
 * as false or 0, is told apart from an absent one; ExternalUserPageFilterOptionJsonConverter
 * handles its JSON form.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Users.External.PostUsers.Converters;

[JsonConverter(typeof(ExternalUserPageFilterOptionJsonConverter))]
public struct ExternalUserPageFilterOption<T>
{
    private T _value;

    public bool HasValue { get; private init; }

    /// <summary>
    /// Matches the state of default(ExternalUserPageFilterOption&lt;T&gt;), which skips
    /// constructors.
    /// </summary>
    public ExternalUserPageFilterOption()
    {
        _value = default;
        HasValue = false;
    }

    public ExternalUserPageFilterOption(T value)
    {
        _value = value;
        HasValue = true;
    }

    public bool TryGetValue(out T value)
    {
        value = HasValue
            ? _value
            : default;

        return HasValue;
    }

    /// <summary>
    /// Throws KeyNotFoundException when HasValue is false.
    /// </summary>
    public T GetValue()
    {
        if (!HasValue)
        {
            throw new KeyNotFoundException();
        }

        return _value;
    }
}
