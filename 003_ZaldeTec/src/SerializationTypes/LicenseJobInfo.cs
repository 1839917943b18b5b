using System.Collections.Concurrent;
using QLicenseCore;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// State of the background part of a large licence archive upload, kept in the memory cache while
/// the job runs.
/// </summary>
public sealed class LicenseJobInfo
{
    /// <summary>
    /// Number of licences in the archive.
    /// </summary>
    public int TotalLicensesCount { get; set; }

    /// <summary>
    /// Licences processed before the background job started.
    /// </summary>
    public int ProcessedBeforeBackgroundTaskCount { get; set; }

    public DateTime JobStartTime { get; set; }

    public DateTime InitialEstimatedCompletionTime { get; set; }

    /// <summary>
    /// Completion time estimated from the licences processed so far.
    /// </summary>
    public DateTime CurrentEstimatedCompletionTime { get; set; }

    /// <summary>
    /// Licences read by the background job; filled from parallel threads.
    /// </summary>
    public ConcurrentBag<ILicense?> ProcessedLicenses { get; set; } = new();

    /// <summary>
    /// Licences refused by the background job; filled from parallel threads.
    /// </summary>
    public ConcurrentBag<ErrorLicense> FailedLicenses { get; set; } = new();

    public JobStatus JobStatus { get; set; }
}
