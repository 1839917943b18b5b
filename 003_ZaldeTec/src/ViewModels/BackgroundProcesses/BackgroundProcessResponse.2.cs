/*
 * Carries one background process's fields back to callers; DateTimeEnd is nullable, matching the
 * optional end handled by the filter and ordering types.
 */
using ZaldeTec.Models.Enums.BackgroundProcess;

namespace ZaldeTec.ViewModels.BackgroundProcesses;

public class BackgroundProcessResponse
{
    public int Id { get; set; }
    public BackgroundProcessType Type { get; set; }
    public DateTime DateTimeStart { get; set; }
    public DateTime? DateTimeEnd { get; set; }
    public string MetaData { get; set; }
    public string Title { get; set; }
    public BackgroundProcessStatus Status { get; set; }
    
    public string Message { get; set; }
}
