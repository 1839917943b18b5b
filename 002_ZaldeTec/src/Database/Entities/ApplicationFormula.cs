/*
 * Obsolete entity for a titled formula attached to an Application. It keeps Formula, FormulaOrig
 * and an IsSqlMode flag.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

[Obsolete("Разбито на Expression и ExpressionApplicationReference")]
public sealed class ApplicationFormula
{
    [Key]
    public int Id { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }

    [Required]
    [MaxLength(59)]
    public required string Title { get; set; }

    [Required]
    public required string Formula { get; set; }

    [Required]
    public required string FormulaOrig { get; set; }

    [Required]
    [DefaultValue(false)]
    public bool IsSqlMode { get; set; }
}
