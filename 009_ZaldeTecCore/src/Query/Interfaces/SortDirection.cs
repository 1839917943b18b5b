using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query.Interfaces;

/// <summary>
/// Serialized by member name through JsonStringEnumConverter, so renaming a member changes the
/// JSON. The sign of the value gives the direction (ASC 1, DESC -1), and a magnitude of 2 marks the
/// nulls-last variants, 3 the nulls-first ones.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SortDirection
{
    /// <summary>
    /// Без порядка
    /// </summary>
    [Description("Без порядка")]
    None = 0,
    /// <summary>
    /// По возрастанию
    /// </summary>
    [Description("По возрастанию")]
    ASC = 1,
    /// <summary>
    /// По убыванию
    /// </summary>
    [Description("По убыванию")]
    DESC = -1,
    /// <summary>
    /// По возрастанию, null значения в конце
    /// </summary>
    [Description("По возрастанию, null значения в конце")]
    ASC_NULLS_LAST = 2,
    /// <summary>
    /// По убыванию, null значения в конце
    /// </summary>
    [Description("По убыванию, null значения в конце")]
    DESC_NULLS_LAST = -2,
    /// <summary>
    /// По возрастанию, null значения в начале
    /// </summary>
    [Description("По возрастанию, null значения в начале")]
    ASC_NULLS_FIRST = 3,
    /// <summary>
    /// По убыванию, null значения в начале
    /// </summary>
    [Description("По убыванию, null значения в начале")]
    DESC_NULLS_FIRST = -3
}
