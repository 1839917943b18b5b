/*
 * Carries one background process to the client: its id, type, start time, optional end time, raw
 * metadata text, title, status and optional message.
 */
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.ViewModels.BackgroundProcesses;
public class BackgroundProcessResponse
{
    public int Id { get; set; }
    public BackgroundProcessType Type { get; set; }
    public DateTime DateTimeStart { get; set; }
    /// <summary>
    /// This is null when no end time is recorded.
    /// </summary>
    public DateTime? DateTimeEnd { get; set; }
    public string? MetaData { get; set; }
    public string Title { get; set; } = null!;
    public BackgroundProcessStatus Status { get; set; }
    public string? Message { get; set; } = null!;
}
