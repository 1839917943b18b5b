namespace ZaldeTec.Core.SerializationTypes.LongRunning.HangfireModels;

/// <summary>
/// One entry of the "Continuations" job parameter that Hangfire keeps on a parent job
/// (a JSON array such as [{"JobId":"42","Options":1}]): the id of a job that runs after it.
/// </summary>
public sealed class Continuation
{
    public string JobId { get; set; }
}
