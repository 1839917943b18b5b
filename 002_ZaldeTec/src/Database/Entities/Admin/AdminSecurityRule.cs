using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldeTec.Database.Entities.Admin;

/// <summary>
/// A rule that gives the users its UserFilter selects access to admin pages. Matrix lists the pages
/// and, for each, the operations allowed; AdminAccessRelationships holds one row per user, page and
/// operation that the rule grants.
/// </summary>
public sealed class AdminSecurityRule : ZaldeTec.Core.Interfaces.Models.IEntity<int>
{
    [Key]
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Selects the users the rule applies to, as in SecurityRule.UserFilter.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<SecurityFilter>? UserFilter { get; set; }

    [Column(TypeName = "jsonb")]
    public List<AdminPage>? Matrix { get; set; }

    public bool Enable { get; set; }

    public DateTime DateCreated { get; set; }

    public string? CreatedBy { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }
}
