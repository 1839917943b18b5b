namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Declaration order gives the numbers: measures is 0 and dimensions is 1.
/// </summary>
public enum GraphDataConfigSchemaType
{
    measures,
    dimensions,

    /// <summary>
    /// A shelf of the fields a multi-select filter lists.
    /// </summary>
    MultiSelect,

    /// <summary>
    /// A shelf of the fields whose values a casements (table) item shows.
    /// </summary>
    Casements,
}
