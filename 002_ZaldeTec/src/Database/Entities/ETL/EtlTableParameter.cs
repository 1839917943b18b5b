/*
 * Abstract named string parameter of an ETL table; Name is required, Value may be null.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Database.Entities.ETL;

/// <summary>
/// The unique composite index allows each name only once per table; the single-column index serves
/// lookups by table.
/// </summary>
[Index(nameof(EtlTableId))]
[Index(nameof(EtlTableId), nameof(Name), IsUnique = true)]
public abstract class EtlTableParameter: IParameter
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Ключ таблица
    /// </summary>
    public int EtlTableId { get; set; }

    /// <summary>
    /// Имя параметра
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Значение
    /// </summary>
    public string? Value { get; set; }
}
