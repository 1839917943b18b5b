using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A comment on a dashboard; ParentId points at the note it answers. Users are the users the note
/// is addressed to; IsReadNotes records who read it.
/// </summary>
public class Note
{
    [Key]
    public int Id { get; set; }

    public int DashboardId { get; set; }
    public Dashboard Dashboard { get; set; }

    public int? ParentId { get; set; }

    public string? Message { get; set; }

    [Column(TypeName = "jsonb")]
    public List<string>? Images { get; set; }

    public string OwnerId { get; set; }

    public string? OwnerName { get; set; }

    [Column(TypeName = "jsonb")]
    public List<NoteUser>? Users { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public List<IsReadNote> IsReadNotes { get; set; } = [];

    /// <summary>
    /// Whether the current user wrote the note; set when notes are listed, not stored.
    /// </summary>
    [NotMapped]
    public bool IsOwner { get; set; }

    /// <summary>
    /// Whether the current user has read the note; set when notes are listed, not stored.
    /// </summary>
    [NotMapped]
    public bool IsRead { get; set; }
}
