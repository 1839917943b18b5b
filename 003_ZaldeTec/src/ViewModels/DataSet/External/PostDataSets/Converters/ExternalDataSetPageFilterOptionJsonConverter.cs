/*
 * Lets System.Text.Json handle every closed ExternalDataSetPageFilterOption<T> through one
 * registration. CanConvert matches the open generic definition, and CreateConverter builds the
 * matching generic converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.Converters;

/// <summary>
/// Определяет, методы преобразования в JSON и из JSON объекта <see cref="ExternalDataSetPageFilterOption{T}"/>.
/// </summary>
public sealed class ExternalDataSetPageFilterOptionJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        // IsGenericType is checked first because GetGenericTypeDefinition throws
        // InvalidOperationException on non-generic types.
        return typeToConvert.IsGenericType
               && typeToConvert.GetGenericTypeDefinition() == typeof(ExternalDataSetPageFilterOption<>);
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // The option type has a single type argument. For
        // ExternalDataSetPageFilterOption<string[]> this gives string[], producing
        // ExternalDataSetPageFilterOptionJsonConverter<string[]>.
        var argumentType = typeToConvert.GetGenericArguments()[0];

        var converter = (JsonConverter)Activator.CreateInstance(
            typeof(ExternalDataSetPageFilterOptionJsonConverter<>).MakeGenericType(argumentType));

        return converter;
    }
} 
