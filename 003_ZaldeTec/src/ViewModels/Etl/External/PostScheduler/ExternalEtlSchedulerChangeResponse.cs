/*
 * Reshapes a generic SuccessResponse into the body returned after a scheduler change, copying
 * Success, Id and Errors one to one.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.Etl.External.PostScheduler;

public sealed record ExternalEtlSchedulerChangeResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Success { get; init; }

    /// <summary>
    /// For a string the default value is null, so WhenWritingDefault drops a null Id just as
    /// WhenWritingNull drops a null Success.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Id { get; init; }

    /// <summary>
    /// A null Errors list is omitted. An empty list is not null, so it is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<string>? Errors { get; init; }
}

/// <summary>
///     External ETL Scheduler change response mapper
/// </summary>
internal static class ExternalEtlSchedulerChangeResponseMapper
{
    /// <summary>
    ///     External ETL Scheduler change response converter
    /// </summary>
    /// <param name="response">Success response</param>
    internal static ExternalEtlSchedulerChangeResponse ToExternalEtlSchedulerChangeResponse(
        this SuccessResponse response)
    {
        return new ExternalEtlSchedulerChangeResponse
        {
            Success = response.Success,
            Id = response.Id,
            Errors = response.Errors
        };
    }
}
