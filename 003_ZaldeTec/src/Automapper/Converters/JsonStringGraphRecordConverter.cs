/*
 * Writes an IGraph as a JSON string holding the name of its Graph value, and reads such a string
 * back into a new graph instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Graph;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Automapper.Converters;

public sealed class JsonStringGraphRecordConverter : JsonConverter<IGraph>
{
    public override IGraph Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing ignores case, and a string that names no GraphType member raises JsonException.
        if (!Enum.TryParse(reader.GetString(), true, out GraphType graphType))
            throw new JsonException("Неизвестный тип");

        // Only the type name is stored in JSON, so the returned object is whatever the activator
        // builds for that type; a null result means that type has no IGraph implementation.
        IGraph? graphObj = GraphRecordActivator.CreateIGraphInstanceFromGraphType(graphType);
        if (graphObj is not null) return graphObj;

        throw new JsonException("Неизвестный тип визуализцации, добавьте новый тип графика реализующий IGraph");
    }

    public override void Write(
        Utf8JsonWriter writer,
        IGraph value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Graph.ToString());
    }
}
