/*
 * Abstract base entity for a named string parameter of an ETL table, implementing IParameter.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Models.ETL;

/// <summary>
/// The unique composite index permits each Name only once per EtlTableId, while the single-column
/// index supports lookups by table.
/// </summary>
[Index(nameof(EtlTableId))]
[Index(nameof(EtlTableId), nameof(Name), IsUnique = true)]
public abstract class EtlTableParameter : IParameter
{
    [Key]
    public int Id { get; set; }

    public int EtlTableId { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
