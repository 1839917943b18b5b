/*
 * Declares a scheduler of async work passed as expression trees: recurring jobs by job id, cron
 * and time zone, immediate runs, one-off enqueues, state reads and removal.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Services.Interfaces;

public interface IBackgroundProcessing
{
    void AddOrUpdate(
        string jobId,
        Expression<Func<Task>> methodCall,
        string cronExpression,
        string timeZone,
        bool triggerNow);

    void TriggerNow(string jobId, Expression<Func<Task>> methodCall);

    string GetJobState(string jobId);

    void RemoveIfExists(string jobId);

    void TriggerExistJob(string jobId);
        
    void Enqueue(Expression<Func<Task>> methodCall);

    void Delete(string jobId);
}
