/*
 * Checks that AllowOperationTypeConverter writes each AllowOperationType as one letter and reads
 * back either that letter in any case or the member's full name.
 */
using System.Text.Json;
using Xunit;
using ZaldeTec.Database.Converters;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Tests.Database;

public class AllowOperationTypeConverterTests
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new AllowOperationTypeConverter() } };

    [Fact]
    public void Writes_each_operation_as_its_letter_and_reads_it_back()
    {
        // Read, Duplicate and ExportData are written as R, T and A, so a member's letter is not
        // always the first letter of its name.
        var operations = new List<AllowOperationType> { AllowOperationType.Read, AllowOperationType.Duplicate, AllowOperationType.ExportData };

        var json = JsonSerializer.Serialize(operations, Options);

        Assert.Equal("[\"R\",\"T\",\"A\"]", json);
        Assert.Equal(operations, JsonSerializer.Deserialize<List<AllowOperationType>>(json, Options));
    }

    [Fact]
    public void Reads_full_names_and_lower_case_letters()
    {
        // Publish is read by its full name, while o and u are lower-case letters that stand for
        // ChangeOwner and Update.
        var operations = JsonSerializer.Deserialize<List<AllowOperationType>>("[\"Publish\",\"o\",\"u\"]", Options);

        Assert.Equal(new[] { AllowOperationType.Publish, AllowOperationType.ChangeOwner, AllowOperationType.Update }, operations);
    }

    [Fact]
    public void Rejects_an_unknown_operation()
    {
        // Full names are case-sensitive, so "read" is neither a name nor a letter.
        Assert.Throws<ArgumentException>(() => JsonSerializer.Deserialize<AllowOperationType>("\"read\"", Options));
    }
}
