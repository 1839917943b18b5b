/*
 * Enum values for the data config JSON; the lowercase names match their JSON text when a string
 * enum converter is used.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

public enum GraphDataConfigSchemaType
{
    measures,
    dimensions
}

/// <summary>
/// filter is 0, sort is 1 and top is 2 when written as numbers.
/// </summary>
public enum TypeDataConfigItemValue
{
    filter,
    sort,
    top
}

public enum TypePropertiesValue
{
    field,
    formula
}
