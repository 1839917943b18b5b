/*
 * Per-owner value for one ExpressionApplicationReference; the unique index on OwnerId plus
 * ExpressionApplicationReferenceId allows at most one override per owner and reference.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.DataConfigs;

#pragma warning disable CS8618
namespace ZaldeTec.Database.Entities;

[Index(nameof(OwnerId), nameof(ExpressionApplicationReferenceId), IsUnique = true)]
public sealed class VariableOverride : IEntity<int>
{
    [Key]
    public int Id { get; set; }

    [Required]
    public required string OwnerId { get; set; }

    [Required]
    public ExpressionApplicationReference ExpressionApplicationReference { get; set; }

    public int ExpressionApplicationReferenceId { get; set; }

    [Required]
    public required string Value { get; set; }
}
