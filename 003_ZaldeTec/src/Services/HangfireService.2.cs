using Hangfire;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Реализация IBackgroundProcessing, в качестве движка для BackgroundJobs был выбран Hangfire
    /// </summary>
    public sealed class HangfireService : IBackgroundProcessing
    {
        private readonly JobStorage _storage;
        private readonly RecurringJobManager _recurringJobManager;
        private readonly BackgroundJobClient _backgroundJobClient;

        public HangfireService()
        {
            // JobStorage.Current is read once here, so Hangfire storage must be configured before
            // this service is constructed.
            _storage = JobStorage.Current;
            _recurringJobManager = new RecurringJobManager(_storage);
            _backgroundJobClient = new BackgroundJobClient(_storage);
        }

        public void AddOrUpdate(string jobId, Expression<Func<Task>> methodCall, string? cronExpression, string? timeZone, bool triggerNow)
        {
            var options = new RecurringJobOptions();
            if (!string.IsNullOrEmpty(timeZone))
            {
                // An unknown id throws TimeZoneNotFoundException before the job is registered. A
                // null or empty id keeps Hangfire's default time zone.
                options.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            }
            _recurringJobManager.AddOrUpdate(jobId, methodCall, cronExpression, options);

            if (triggerNow)
            {
                // This runs only after AddOrUpdate, so the job exists by the time it is triggered.
                _recurringJobManager.TriggerJob(jobId);
            }
        }

        public void TriggerNow(string jobId, Expression<Func<Task>> methodCall)
        {
            var options = new RecurringJobOptions();

            // This is null when no recurring job has this id. The state is read before any
            // registration below.
            var monitor = _storage.GetConnection().GetRecurringJobs([jobId]).FirstOrDefault();

            if (monitor?.CreatedAt is null)
            {
                // Так как для запуска рекуррентного задания необходимо, чтобы оно уже было в очереди, то механика работы была следующей: 
                // 1 - Если задание еще не было поставлено в очередь, то оно сразу ставится с не существующим cronExpression. 
                // 2 - После ставится Job, которая триггерит рекуррентное задание Hangfire. 
                // Такой метод требовался для того, чтобы многочисленные вызовы TriggerNow не ставили в очередь все корутины разом, так как это создает 
                // лишнюю нагрузку на сервер, будет занято слишком много потоков. Кроме того, Hangfire после перезагрузки сервера будет продолжать выполнение из 
                // очереди, поэтому если бы было удалено все очереди, то задания нужно было перезапустить каждый раз после перезагрузки сервера. 
                _recurringJobManager.AddOrUpdate(jobId, methodCall, "0 0 31 2 0", options);
            }

            // Only a last state of exactly "Processing" blocks the trigger. Any other state, or no
            // job at all, still starts a run.
            if (monitor?.LastJobState == "Processing")
            {
                throw new BackgroundJobIsAlreadyProcessingException();
            }
            _recurringJobManager.TriggerJob(jobId);
        }

        public void Enqueue(Expression<Func<Task>> methodCall)
        {
            _backgroundJobClient.Enqueue(methodCall);
        }

        /// <summary>
        /// This deletes a background job by id, not a recurring one. RemoveIfExists is the call for
        /// recurring jobs.
        /// </summary>
        public void Delete(string jobId) => _backgroundJobClient.Delete(jobId);

        public void TriggerExistJob(string jobId) => _recurringJobManager.TriggerJob(jobId);

        /// <summary>
        /// This is null when no recurring job has this id.
        /// </summary>
        public string? GetJobState(string jobId) => _storage.GetConnection().GetRecurringJobs([jobId]).FirstOrDefault()?.LastJobState;

        public void RemoveIfExists(string jobId) => _recurringJobManager.RemoveIfExists(jobId);
    }
}
