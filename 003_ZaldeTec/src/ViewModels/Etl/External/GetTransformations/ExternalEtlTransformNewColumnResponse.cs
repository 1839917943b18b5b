using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Etl.External.GetTransformations;

/// <summary>
/// Represents the configuration for a new column in an ETL transformation operation. This object defines the
/// properties of the new column to be added to the table during the transformation process.
/// </summary>
public sealed record ExternalEtlTransformNewColumnResponse
{
    /// <summary>
    /// Gets the new name of the column that will be added in the transformation.
    /// </summary>
    [JsonPropertyName("new_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewName
    {
        // A null value leaves "new_name" out of the JSON entirely.
        get;
        init;
    }

    /// <summary>
    /// Gets the name of the column on which the calculation needs to be done.
    /// </summary>
    [JsonPropertyName("column_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColumnName
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the func that should be used to calculate the value of a row in the new column.
    /// </summary>
    [JsonPropertyName("func")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalFunctionType AggregateFunction
    {
        // Because of WhenWritingDefault, an enum value of zero is dropped from the output, so
        // clients get no "func" key rather than that member.
        get;
        init;
    }
}
