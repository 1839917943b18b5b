/*
 * Supplies the default for every step of a user import. Each virtual step method returns an
 * already-completed success result with no message, tagged with its own ImportUserOperationEnum
 * value. A derived strategy overrides only the steps it needs and calls the base method to report
 * success. Derived classes also implement GetResult to return the user the steps worked on, and
 * share the cancellation token through CToken.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Services.ImportUsersService;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;

public abstract class BaseImportUsersStrategy : IImportUsersStrategy<ResultImportUserStrategy>, IGetResult<IOperationResult<ZaldeTecUser>>
{
    /// <summary>
    /// Stays at default, which never signals cancellation, unless a derived constructor assigns it.
    /// ProcessNotSuccessOperation and the derived steps read it.
    /// </summary>
    protected CancellationToken CToken;

    /// <summary>
    /// The three-argument form with true and a null message is the success result; the derived
    /// steps build failures with the two-argument form that carries a message.
    /// </summary>
    public virtual Task<ResultImportUserStrategy> DoImportEvvivioUserAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportEvvivioUser, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportGroupsUserAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportGroupUser, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportLoginAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportLogin, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportAuthClaimAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportAuthClaim, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportExternalHierarchy, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportExternalNameAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportExternalName, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportUserPersonalDirectoryAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportUserPersonalDirectory, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportReferencesConnector, true, null));
    }

    public virtual Task<ResultImportUserStrategy> DoImportActivateUserAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.DoImportActivateUser, true, null));
    }

    /// <summary>
    /// Turns an unsuccessful operation result into a step result. A cancelled token throws first.
    /// An Exception status becomes a failure carrying the exception message. Any other status,
    /// Success included, throws NotSupportedException.
    /// </summary>
    protected ResultImportUserStrategy ProcessNotSuccessOperation(IOperationResult operationResult,
        ImportUserOperationEnum importUserOperationEnum)
    {
        CToken.ThrowIfCancellationRequested();

        if (operationResult.Status == StatusOperation.Exception)
            return new ResultImportUserStrategy(importUserOperationEnum, operationResult.Exception!.Message);

        throw new NotSupportedException($"Результат операции {operationResult.Status} не поддерживается");
    }

    public abstract IOperationResult<ZaldeTecUser> GetResult();
}
