/*
 * Stores an IGraph in JSON as only the name of its GraphType, and reads it back by parsing that
 * name and asking GraphRecordActivator for a new instance, so no other graph data survives a round
 * trip.
 */
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Graph;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Automapper.Converters;

public sealed class JsonStringGraphRecordConverter : JsonConverter<IGraph>
{
    public override IGraph? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var stringType = reader.GetString();

        // Matching ignores case; a null or unmatched string is rejected.
        if (!Enum.TryParse(stringType, true, out GraphType value))
            throw new JsonException("Неизвестный тип");

        // A parsed type the activator cannot build also fails.
        var result = GraphRecordActivator.CreateIGraphInstanceFromGraphType(value) ?? throw new JsonException("Неизвестный тип визуализцации, добавьте новый тип графика реализующий IGraph");

        return result;
    }

    public override void Write(Utf8JsonWriter writer, IGraph value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Graph.ToString());
    }
}
