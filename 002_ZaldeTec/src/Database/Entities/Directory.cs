using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A folder of applications (and of shared resources and e-mail reports, which are deleted with it).
/// </summary>
public class Directory : ZaldeTec.Database.Models.Interfaces.IResourceWithOwner<int>
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    public DirectoryType DirectoryType { get; set; }

    public bool Locked { get; set; }

    public string? OwnerId { get; set; }
    public ZaldeTecUser? Owner { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }

    public List<Application> Applications { get; set; } = [];
}
