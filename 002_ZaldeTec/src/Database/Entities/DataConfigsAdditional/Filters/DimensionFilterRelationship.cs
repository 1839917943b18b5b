using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

/// <summary>
/// Связь двух фильтров
/// </summary>
public sealed class DimensionFilterRelationship
{
    public int Id { get; set; }

    /// <summary>
    /// Левый фильтр
    /// </summary>
    public int LeftFilterId { get; set; }
    public DimensionFilter LeftFilter { get; set; }

    /// <summary>
    /// Правый фильтр
    /// </summary>
    public int RightFilterId { get; set; }
    /// <summary>
    /// There are two links to DimensionFilter, and both keys are required, so each relationship
    /// joins exactly two filters.
    /// </summary>
    public DimensionFilter RightFilter { get; set; }

    /// <summary>
    /// Тип связи (And, Or)
    /// </summary>
    public JoinType JoinType { get; set; }
}
