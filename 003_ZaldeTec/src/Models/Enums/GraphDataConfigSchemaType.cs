namespace ZaldeTec.Models.Enums;

/// <summary>
/// Тип измерения в разделе измерения графа
/// </summary>
public enum GraphDataConfigSchemaType
{
    /// <summary>
    /// measures is first, so it is the default value zero.
    /// </summary>
    measures,
    dimensions,
}
