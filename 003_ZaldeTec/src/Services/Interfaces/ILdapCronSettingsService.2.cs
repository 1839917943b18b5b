/*
 * Adds or updates a job by id from a Task-returning call expression and cron settings, or removes
 * the job if it exists.
 */
using ZaldeTec.Core.Operations;
using System.Linq.Expressions;

namespace ZaldeTec.Services.Interfaces;

public interface ILdapCronSettingsService
{
   IOperationResult AddOrUpdateCronJob(string jobId, Expression<Func<Task>> methodCall, string expression, string timeZone, bool isEnabled);

   IOperationResult RemoveIfExistCronJob(string jobId);
}
