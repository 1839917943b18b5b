using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Models;

namespace ZaldeTec.Database.Entities.ETL;

/// <summary>
/// This is one step of a table's transformation pipeline, ordered by SortOrder. TransformationTyped
/// is stored as PostgreSQL jsonb, and HasError starts as false.
/// </summary>
public abstract class EtlTableTransformation
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Ключ от таблицы источника
    /// </summary>
    [Required]
    public int EtlTableId { get; set; }

    /// <summary>
    /// Id владельца трансформации
    /// </summary>
    [Required]
    public required string OwnerId { get; set; }

    /// <summary>
    /// Порядковый номер трансформации в конвейере
    /// </summary>
    [Required]
    public int SortOrder { get; set; }

    /// <summary>
    /// Есть ли ошибка у трансформации
    /// </summary>
    public bool HasError { get; set; } = false;

    /// <summary>
    /// Тип трансформации
    /// </summary>
    [Required]
    public required string TransformType { get; set; }

    /// <summary>
    /// Время последнего изменения
    /// </summary>
    [Required]
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Список трансформации
    /// </summary>
    [Column(TypeName = "jsonb")]
    public TransformParameters TransformationTyped { get; set; }

}
