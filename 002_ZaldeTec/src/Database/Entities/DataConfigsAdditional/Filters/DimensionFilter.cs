using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

public sealed class DimensionFilter
{
    public int Id { get; set; }

    /// <summary>
    /// Ссылка на поле набора данных
    /// </summary>
    [Required]
    public int DataSetFieldId { get; set; }
    /// <summary>
    /// This is the required field link. IsDeleted, further down, is computed rather than stored: it
    /// is true only for UserValue with null or empty Values, so Values = [] with the Value type
    /// gives false.
    /// </summary>
    public DataSetField DataSetField { get; set; }

    /// <summary>
    /// Тип фильтра (диапазонный - NumericNotNull, DateTimeNotNull, по условию - NumericCondition, DateTimeCondition, StringCondition, UserValue, Value)
    /// </summary>
    [Required]
    public DimensionFilterType Type { get; set; }

    /// <summary>
    /// Значения фильтра- формат: Jsonb - массив строк
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<string> Values { get; set; }
    
    /// <summary>
    /// Флаг набран ли фильтр
    /// </summary>
    [NotMapped]
    public bool IsDeleted => Values is null or {Count: 0} && Type == DimensionFilterType.UserValue;
}
