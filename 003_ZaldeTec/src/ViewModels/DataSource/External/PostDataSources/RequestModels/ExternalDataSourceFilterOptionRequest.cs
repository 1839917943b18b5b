/*
 * Optional filter value that tells "not supplied" apart from a supplied value, even one equal to
 * default such as 0 or null. The parameterless constructor and default(T) both leave HasValue
 * false. JSON handling goes through ExternalDataSourceFilterOptionJsonConverter.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources.Converters;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

[JsonConverter(typeof(ExternalDataSourceFilterOptionJsonConverter))]
public struct ExternalDataSourceFilterOptionRequest<T>
{
    private T _value;
    public bool HasValue { get; private init; }

    public ExternalDataSourceFilterOptionRequest()
    {
        _value = default!;
        HasValue = false;
    }

    public ExternalDataSourceFilterOptionRequest(T value)
    {
        _value = value;
        HasValue = true;
    }

    /// <summary>
    /// Never throws; an empty option yields default and returns false.
    /// </summary>
    public bool TryGetValue(out T value)
    {
        value = HasValue ? _value : default!;
        return HasValue;
    }

    public T GetValue()
    {
        // Reading an empty option throws KeyNotFoundException, so use TryGetValue when absence is
        // possible.
        if (!HasValue)
        {
            throw new KeyNotFoundException();
        }

        return _value;
    }
}
