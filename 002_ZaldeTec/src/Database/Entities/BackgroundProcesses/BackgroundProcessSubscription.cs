using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Database.Entities.BackgroundProcesses;

/// <summary>
/// A user who waits for a background process; IsNotifiedOfCompletion records that the user was
/// told it finished.
/// </summary>
public class BackgroundProcessSubscription : IEntity<int>
{
    [Key]
    public int Id { get; set; }

    [Required]
    public int BackgroundProcessId { get; set; }
    public BackgroundProcess BackgroundProcess { get; set; } = null!;

    [Required]
    public string SubscriberId { get; set; }

    public bool IsNotifiedOfCompletion { get; set; }
}
