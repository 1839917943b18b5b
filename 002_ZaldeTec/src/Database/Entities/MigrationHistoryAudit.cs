using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A row of __EFMigrationsHistoryAudit: which migration was applied, by which EF Core version, and
/// when (MigrationHistoryAuditConfiguration).
/// </summary>
public class MigrationHistoryAudit
{
    [Key]
    public int Id { get; set; }

    public string MigrationId { get; set; }

    public string ProductVersion { get; set; }

    public DateTime AppliedAt { get; set; }
}
