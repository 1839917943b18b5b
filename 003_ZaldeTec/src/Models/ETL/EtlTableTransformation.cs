/*
 * Abstract base entity for one transformation step of an ETL table, ordered within the table by
 * SortOrder, carrying an owner, a type name, a timestamp, an error flag and typed parameters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Models.ETL;

public abstract class EtlTableTransformation
{
    [Key]
    public int Id { get; set; }

    [Required]
    public int EtlTableId { get; set; }

    [Required]
    public string OwnerId { get; set; }

    [Required]
    public int SortOrder { get; set; }

    public bool HasError { get; set; }

    [Required]
    public string TransformType { get; set; }

    [Required]
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Mapped to a PostgreSQL jsonb column, so the whole TransformParameters object is serialized
    /// into one column.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public TransformParameters TransformationTyped { get; set; }
}
