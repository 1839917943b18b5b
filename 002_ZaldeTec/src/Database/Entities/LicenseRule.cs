using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QLicenseCore;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// Assigns a licence type to the users its UserFilter selects (only to new users when
/// ApplyToNewUserOnly is set).
/// </summary>
public sealed class LicenseRule
{
    [Key]
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public BILicenseTypes LicenseType { get; set; }

    [Column(TypeName = "jsonb")]
    public List<SecurityFilter>? UserFilter { get; set; }

    public bool ApplyToNewUserOnly { get; set; }

    public bool Enable { get; set; }

    public string? OwnerId { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }
}
