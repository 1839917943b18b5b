using System.Collections.Concurrent;
using QLicenseCore;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Progress of the background job that processes the rest of a large licence archive; kept in the
/// memory cache while the job runs.
/// </summary>
public class LicenseJobInfo
{
    public int TotalLicensesCount { get; set; }

    /// <summary>
    /// Licences processed before the background job started.
    /// </summary>
    public int ProcessedBeforeBackgroundTaskCount { get; set; }

    public DateTime JobStartTime { get; set; }

    /// <summary>
    /// The completion time estimated when the job started.
    /// </summary>
    public DateTime InitialEstimatedCompletionTime { get; set; }

    /// <summary>
    /// The latest completion time estimate: the initial one until the job revises it.
    /// </summary>
    public DateTime CurrentEstimatedCompletionTime
    {
        get => _currentEstimatedCompletionTime ?? InitialEstimatedCompletionTime;
        set => _currentEstimatedCompletionTime = value;
    }

    private DateTime? _currentEstimatedCompletionTime;

    public ConcurrentBag<ILicense?> ProcessedLicenses { get; set; } = new();

    public ConcurrentBag<ErrorLicense> FailedLicenses { get; set; } = new();

    public JobStatus JobStatus { get; set; }
}
