namespace ZaldeTec.ViewModels.Note;

/// <summary>
/// Request to add a note (or a reply to a note) on a dashboard.
/// </summary>
public sealed record NoteRequest
{
    /// <summary>
    /// Note this one replies to; null for a note of its own.
    /// </summary>
    public int? ParentId { get; set; }

    public string? Message { get; set; }

    public List<string>? Images { get; set; }
}
