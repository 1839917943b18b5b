/*
 * Wraps a filter value so that an absent value can be told apart from one that is present but
 * null; JSON reading and writing go through the attached converter.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.Converters;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

[JsonConverter(typeof(ExternalDataSetPageFilterOptionJsonConverter))]
public struct ExternalDataSetPageFilterOption<T>
{
    /// <summary>
    /// A default struct value gives the same absent state, since HasValue is then false.
    /// </summary>
    public ExternalDataSetPageFilterOption()
    {
        _value = default!;
        HasValue = false;
    }

    /// <summary>
    /// A null argument still counts as present, so HasValue is true.
    /// </summary>
    public ExternalDataSetPageFilterOption(T? value)
    {
        _value = value!;
        HasValue = true;
    }

    public bool HasValue { get; private init; }

    private T _value;

    public bool TryGetValue(out T value)
    {
        value = HasValue ? _value : default!;
        return HasValue;
    }

    public T GetValue()
    {
        if (!HasValue) throw new KeyNotFoundException();
        return _value;
    }
}
