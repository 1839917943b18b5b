/*
 * Records where a shadow table lives, by its required, non-empty database, table and column names,
 * and links back to the single ModelRelationshipShadow that refers to it through ShadowTableId.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.ModelRelationships;

/// <summary>
/// To make a ShadowTableInfo disappear, remove ModelRelationshipId from <see cref="ModelRelationshipShadow"/>.
/// </summary>
public sealed class ShadowTableInfo
{
    [Key]
    public int Id { get; set; }
    public ModelRelationshipShadow ModelRelationship { get; set; }


    [Required(AllowEmptyStrings = false)]
    public required string DatabaseName { get; set; }
    [Required(AllowEmptyStrings = false)]
    public required string TableName   { get; set; }
    [Required(AllowEmptyStrings = false)]
    public required string ColumnName  { get; set; }
}
