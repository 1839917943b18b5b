/*
 * Base for user-import strategies. GetResult is left to each subclass, and every import step
 * defaults to an already-completed task that reports success for its own operation kind, with null
 * as the third argument. A subclass overrides only the steps it actually performs. Any step it
 * leaves alone still reports success, so a caller running every step sees no failure from the
 * steps a strategy skips.
 */
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Services.ImportUsersService;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;

namespace ZaldeTec.Services.ImportUsers.Strategies;

/// <summary>
/// Базовая стратегия для импорта пользователей
/// </summary>
public abstract class BaseImportUsersStrategy : IImportUsersStrategy<ResultImportUserStrategy>, IGetResult<IOperationResult<ZaldeTecUser>>
{
    /// <summary>
    /// Получить сформированные данные ZaldeTecUser для записи
    /// </summary>
    /// <returns></returns>
    public abstract IOperationResult<ZaldeTecUser> GetResult();

    #region Implementation of IImportUsersStrategy<ResultImportUserStrategy>

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportEvvivioUserAsync()
    {
        // Task.FromResult returns a task that is already finished, so awaiting any default step
        // completes at once and does no work.
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.ZaldeTecUser, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportGroupsUserAsync()
    {
        // Each default reports its own enum member, so a caller collecting results can tell which
        // step each success came from.
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.GroupsToUser, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportLoginAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.Login, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportAuthClaimAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.AuthClaim, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.ExternalHierarchyGroup, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportExternalNameAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.ExternalName, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportUserPersonalDirectoryAsync()
    {
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.UserPersonalDirectory, true, null));
    }

    /// <inheritdoc />
    public virtual Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync()
    {
        // The reported member is ReferenceConnector, although the method name says
        // ReferencesConnector.
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.ReferenceConnector, true, null));
    }

    /// <inheritdoc/>
    public virtual Task<ResultImportUserStrategy> DoImportActivateUserAsync()
    {
        // Activation also defaults to success, so a strategy that does not override it reports
        // this step as succeeded without changing anything.
        return Task.FromResult(new ResultImportUserStrategy(ImportUserOperationEnum.ActivateUser, true, null));
    }

    #endregion
}
