/*
 * Converts AllowOperationType values to and from JSON strings. Reading accepts either the full
 * member name or a one-letter code. Writing always emits the uppercase letter, so anything this
 * converter writes reads back to the same value.
 */
using ZaldeTec.Database.Models.Enums;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Converters;

internal sealed class AllowOperationTypeConverter : JsonConverter<AllowOperationType>
{
    public override AllowOperationType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var str = reader.GetString();

        // Full names are matched exactly and case-sensitively, so "read" is rejected while "r" is
        // accepted. A JSON null or any other text falls to the throwing arm.
        return str switch
        {
            "Read" or "R" or "r"
                => AllowOperationType.Read,

            "Create" or "C" or "c"
                => AllowOperationType.Create,

            "Update" or "U" or "u"
                => AllowOperationType.Update,

            "Delete" or "D" or "d"
                => AllowOperationType.Delete,

            "Export" or "E" or "e"
                => AllowOperationType.Export,

            "Duplicate" or "T" or "t"
                => AllowOperationType.Duplicate,

            "Publish" or "P" or "p"
                => AllowOperationType.Publish,

            "ChangeOwner" or "O" or "o"
                => AllowOperationType.ChangeOwner,

            "ExportData" or "A" or "a"
                => AllowOperationType.ExportData,

            _ => throw new ArgumentException("Operation type not found.", str),
        };
    }

    public override void Write(Utf8JsonWriter writer, AllowOperationType value, JsonSerializerOptions options)
    {
        // The letters are not always initials: Duplicate is written "T", ChangeOwner "O" and
        // ExportData "A", and Read maps each one back.
        writer.WriteStringValue(value switch
        {
            AllowOperationType.Read => "R",
            AllowOperationType.Create => "C",
            AllowOperationType.Update => "U",
            AllowOperationType.Delete => "D",
            AllowOperationType.Export => "E",
            AllowOperationType.Duplicate => "T",
            AllowOperationType.Publish => "P",
            AllowOperationType.ChangeOwner => "O",
            AllowOperationType.ExportData => "A",
            _ => value.ToString()
        });
    }
}
