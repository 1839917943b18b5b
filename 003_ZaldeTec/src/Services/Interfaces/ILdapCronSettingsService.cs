/*
 * Contract for registering or replacing a recurring job under an id and for removing it, each call
 * returning an operation result.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.Interfaces;

public interface ILdapCronSettingsService
{
    IOperationResult AddOrUpdateCronJob(
        string jobId,
        Expression<Func<Task>> methodCall,
        string expression,
        string timeZone,
        bool isEnabled);

    IOperationResult RemoveIfExistCronJob(string jobId);

}
