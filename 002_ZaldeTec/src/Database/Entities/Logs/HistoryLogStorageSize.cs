/*
 * Size sample of one log storage at a recording date; a series of rows gives that storage's size
 * history.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Database.Entities.Logs;

public sealed class HistoryLogStorageSize : IEntity<int>
{
    public int Id { get; set; }

    [Required]
    public int LogStorageId { get; set; }
    public LogStorage LogStorage { get; set; }

    [Required]
    public long Size { get; set; }
    
    [Required]
    public DateTime RecordingDate { get; set; }
}
