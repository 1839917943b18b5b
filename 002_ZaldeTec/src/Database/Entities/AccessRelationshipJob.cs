/*
 * Entity for a job tied to one resource, rule and user, with a JobStatus and an EF Core
 * EntityState. Its per-property changes are stored as a list of Changes in one jsonb column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

public sealed class AccessRelationshipJob
{
    [Key]
    public int Id { get; set; }
    public string ResourceId { get; set; }
    public ResourceType ResourceType { get; set; }
    public DateTime DateModified { get; set; }
    public int RuleId { get; set; }

    [Column(TypeName = "jsonb")]
    public List<Changes> Changes { get; set; }
    public string UserId { get; set; }
    public JobStatus JobStatus { get; set; }
    public EntityState EntityState { get; set; }

    /// <summary>
    /// NotMapped, so these PropertyEntry objects exist only in memory and are absent after the row
    /// is reloaded.
    /// </summary>
    [NotMapped]
    public List<PropertyEntry> TempProperties { get; set; }
}

public sealed class Changes
{
    public string MetadataName { get; set; }
    public string OriginalValue { get; set; }
    public string CurrentValue { get; set; }
}
