/*
 * Wraps Hangfire's recurring-job manager and background-job client behind IBackgroundProcessing,
 * both bound to the same job storage captured at construction. Recurring jobs are registered,
 * triggered, inspected and removed by their string id. One-off jobs are enqueued or deleted
 * through the client. TriggerNow reads the stored recurring-job record first, so it can register a
 * missing job or refuse one still processing.
 */
using System.Linq.Expressions;
using Hangfire;
using Hangfire.Storage;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed class HangfireService : IBackgroundProcessing
{
    private readonly JobStorage _storage;
    private readonly RecurringJobManager _recurringJobManager;
    private readonly BackgroundJobClient _backgroundJobClient;

    public HangfireService()
    {
        // JobStorage.Current is read once here, so Hangfire storage must be configured before this
        // service is constructed.
        _storage = JobStorage.Current;
        _recurringJobManager = new(_storage);
        _backgroundJobClient = new(_storage);
    }
    
    public void AddOrUpdate(string jobId, Expression<Func<Task>> methodCall, string cronExpression, string timeZone, bool triggerNow)
    {
        var options = new RecurringJobOptions();

        // A null or empty zone keeps the options' default time zone. An unknown id makes
        // FindSystemTimeZoneById throw before anything is registered.
        if (!string.IsNullOrEmpty(timeZone))
        {
            options.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        }

        _recurringJobManager.AddOrUpdate(jobId, methodCall, cronExpression, options);

        if (triggerNow)
        {
            _recurringJobManager.TriggerJob(jobId);
        }
    }

    public void TriggerNow(string jobId, Expression<Func<Task>> methodCall)
    {
        var options = new RecurringJobOptions();
        var job = _storage.GetConnection().GetRecurringJobs([jobId]).FirstOrDefault();
        // A job with no record, or no creation time, is registered first under a fixed cron
        // expression, so TriggerJob below has a job to fire.
        if (job?.CreatedAt == null)
        {
            _recurringJobManager.AddOrUpdate(jobId, methodCall, "0 0 31 2 0", options);
        }
        else if (job.LastJobState == "Processing")
        {
            throw new BackgroundJobIsAlreadyProcessingException();
        }
        
        _recurringJobManager.TriggerJob(jobId);
    }

    public void Enqueue(Expression<Func<Task>> methodCall)
    {
        _backgroundJobClient.Enqueue(methodCall);
    }
    
    public void Delete(string jobId)
    {
        _backgroundJobClient.Delete(jobId);
    }

    public void TriggerExistJob(string jobId)
    {
        _recurringJobManager.TriggerJob(jobId);
    }

    public string GetJobState(string jobId)
    {
        var job = _storage.GetConnection().GetRecurringJobs([jobId]).FirstOrDefault();
        // Null when no recurring job with this id is stored.
        return job?.LastJobState;
    }

    public void RemoveIfExists(string jobId)
    {
        _recurringJobManager.RemoveIfExists(jobId);
    }
}
