/*
 * Carries the outcome of a section-access operation as one of three statuses. Callers should check
 * Status before reading the other properties. Success fills only Result. AccessDenied fills only
 * an optional Message. Error fills Exception and an optional Message, and leaves Result null.
 */
using ZaldeTec.Services.SectionAccess.Snapshots;

namespace ZaldeTec.Services.SectionAccess.OperationResults;

public readonly struct SectionAccessResult<TSnapshot> where TSnapshot : class, ISectionAccessSnapshot
{
    /// <summary>
    /// Private, so values are only built through the three factories, which keep Status consistent
    /// with the fields that are set.
    /// </summary>
    private SectionAccessResult(
        SectionAccessResultStatus status,
        TSnapshot? result = null,
        Exception? exception = null,
        string? message = null)
    {
        Status = status;
        Result = result;
        Exception = exception;
        Message = message;
    }

    public static SectionAccessResult<TSnapshot> Success(TSnapshot result)
        => new(SectionAccessResultStatus.Success, result);

    public static SectionAccessResult<TSnapshot> AccessDenied(string? message = null)
        => new(SectionAccessResultStatus.AccessDenied, null, null, message);

    public static SectionAccessResult<TSnapshot> Error(Exception exception, string? message = null)
        => new(SectionAccessResultStatus.Error, null, exception, message);

    public SectionAccessResultStatus Status { get; }

    public TSnapshot? Result { get; }

    public Exception? Exception { get; }

    public string? Message { get; }
}
