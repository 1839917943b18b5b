using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities.ETL;

/// <summary>
/// This is the abstract base for a table column. ColumnName and ColumnAlias start as null! and must
/// be assigned before the row is saved.
/// </summary>
public abstract class EtlTableField
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Ключ от таблицы
    /// </summary>
    public int EtlTableId { get; set; }

    /// <summary>
    /// Название колонки
    /// </summary>
    public string ColumnName { get; set; } = null!;

    /// <summary>
    /// Ссылка на источнике поля
    /// </summary>
    public string ColumnAlias { get; set; } = null!;

    /// <summary>
    /// Тип данных ссылки
    /// </summary>
    public DataSetFieldDataType DataType { get; set; }
}
