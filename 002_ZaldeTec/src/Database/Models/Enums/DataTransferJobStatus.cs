/*
 * Lists data transfer job states with explicit values 0 to 8; Scheduled is the default.
 */
using System.ComponentModel;

namespace ZaldeTec.Database.Models.Enums;

public enum DataTransferJobStatus
{
    Scheduled = 0,
    /// <summary>
    /// Only three members carry a Description, which gives readable text with spaces.
    /// </summary>
    [Description("In progress")] InProgress = 1,
    Finished = 2,
    Failed = 3,
    Crashed = 4,
    [Description("Canceled by user")] CanceledByUser = 5,
    ParentDatasetNotExists = 6,
    DatabaseNotExists = 7,
    [Description("Canceled by concurrency reloading job")] CanceledByConcurrency = 8,
}
