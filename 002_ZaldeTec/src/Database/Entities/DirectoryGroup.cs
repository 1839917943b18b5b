using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// Gives a group access to a directory, as ApplicationGroup does for an application.
/// </summary>
public sealed class DirectoryGroup
{
    [Key]
    public int Id { get; set; }

    public int GroupId { get; set; }
    public Group Group { get; set; }

    public int DirectoryId { get; set; }
    public Directory Directory { get; set; }
}
