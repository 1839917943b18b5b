/*
 * Job states with explicit values 0 to 3; Scheduled is the default.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum JobStatus
{
    Scheduled = 0,
    InProgress = 1,
    Finished = 2,
    Failed = 3,
}
