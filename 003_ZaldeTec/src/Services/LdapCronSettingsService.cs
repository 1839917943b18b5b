/*
 * Wraps recurring background-job registration so callers get an operation result instead of
 * exceptions: enabled jobs are added or updated with the given cron expression and time zone, and
 * disabled ones are removed by id.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed class LdapCronSettingsService : ILdapCronSettingsService
{
  private readonly IBackgroundProcessing _backgroundProcessing;

  public LdapCronSettingsService(IBackgroundProcessing backgroundProcessing)
  {
    _backgroundProcessing = backgroundProcessing;
  }

  /// <summary>
  /// Passing isEnabled as false removes the job, so a caller can toggle a schedule without calling
  /// RemoveIfExistCronJob itself.
  /// </summary>
  public IOperationResult AddOrUpdateCronJob(string jobId, Expression<Func<Task>> methodCall, string expression, string timeZone, bool isEnabled)
  {
    try
    {
      if (isEnabled)
      {
        _backgroundProcessing.AddOrUpdate(jobId, methodCall, expression, timeZone, false);
      }
      else
      {
        _backgroundProcessing.RemoveIfExists(jobId);
      }

      return OperationResult.Success();
    }
    catch (Exception ex)
    {
      // Any exception from the background processor is returned as an error result rather than
      // thrown.
      return OperationResult.Error(ex);
    }
  }

  public IOperationResult RemoveIfExistCronJob(string jobId)
  {
    try
    {
      _backgroundProcessing.RemoveIfExists(jobId);
      return OperationResult.Success();
    }
    catch (Exception ex)
    {
      return OperationResult.Error(ex);
    }
  }
}
