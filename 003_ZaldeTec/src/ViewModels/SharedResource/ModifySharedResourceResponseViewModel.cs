namespace ZaldeTec.ViewModels.SharedResource;

/// <summary>
/// Result of creating, changing or deleting a shared link.
/// </summary>
public class ModifySharedResourceResponseViewModel
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Ticket that opens the link.
    /// </summary>
    public string? Ticket { get; set; }

    /// <summary>
    /// Message about the completed operation.
    /// </summary>
    public string? Success { get; set; }
}
