using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A user group. Members are linked through UserGroupRelationship, connectors through
/// GroupConnectorReference (GroupConfiguration).
/// </summary>
public class Group
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// SID of the Active Directory group this group mirrors, if any.
    /// </summary>
    public string? ActiveDirectorySid { get; set; }

    /// <summary>
    /// When the group was created (UTC); null for groups created before it was recorded.
    /// </summary>
    public DateTime? DateCreated { get; set; }

    public List<ZaldeTecUser> Users { get; set; } = [];

    public List<ApplicationGroup> ApplicationGroups { get; set; } = [];

    public List<DirectoryGroup> DirectoryGroups { get; set; } = [];

    public List<GroupConnectorReference> ConnectorsReferences { get; set; } = [];
}
