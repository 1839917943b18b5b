/*
 * Declares background jobs keyed by string ids. Each job is an expression tree of an async call
 * that can be scheduled by cron, enqueued, triggered, queried for state or removed.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Services.Interfaces;

public interface IBackgroundProcessing
{
    void AddOrUpdate(string jobId, Expression<Func<Task>> methodCall, string cronExpression, string? timeZone, bool triggerNow);
    void TriggerNow(string jobId, Expression<Func<Task>> methodCall);

    string? GetJobState(string jobId);

    void RemoveIfExists(string jobId);
    void TriggerExistJob(string jobId);
    void Enqueue(Expression<Func<Task>> methodCall);
    void Delete(string jobId);
}
