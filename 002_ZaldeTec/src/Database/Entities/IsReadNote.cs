using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// Whether, and when, a user read a note.
/// </summary>
public class IsReadNote
{
    [Key]
    public int Id { get; set; }

    public int NoteId { get; set; }
    public Note Note { get; set; }

    public string UserId { get; set; }

    public bool IsRead { get; set; }

    public DateTime? ReadDateTime { get; set; }
}
