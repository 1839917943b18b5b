/*
 * Imports users into the identity store, either from an OpenID login or, through background jobs,
 * from an LDAP directory by connector. An OpenID import first matches the user by external login,
 * then by user name. It creates or updates the account, writes audit logs, ensures a personal
 * directory and notifies the user mediator. A newly linked user also gets the external login and a
 * connector reference, all inside one ambient transaction. The LDAP entry points delegate to
 * ImportUsersByTaskAsync, log cancellation or failure, and rethrow, while the overloads taking a
 * connector object just forward its Id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Services;

public sealed partial class ImportUserService : IImportUserService
{
    /// <inheritdoc/>
    /// <exception cref="Exception">При возникновении ошибок в процессе создания аккаунта</exception>
    public async Task<ZaldeTecUser> ImportOpenIdUserAsync(OpenIdUserDataDTO userData, int connectorId)
    {
        // A match on provider "OpenID" with the subject claim means the account is already linked,
        // so the else branch only refreshes its profile.
        ZaldeTecUser? existingUserFromOpenIdProvider = await _userManager.FindByLoginAsync("OpenID", userData.Sub);

        if (existingUserFromOpenIdProvider is null)
        {
            // Falls back to a user-name match, so an account that came from another source with
            // the same name is adopted and linked instead of duplicated.
            ZaldeTecUser? existingUserFromAnotherSource = await _userManager.FindByNameAsync(userData.Name);

            using TransactionScope scope = new(asyncFlowOption: TransactionScopeAsyncFlowOption.Enabled);

            // The transaction scope opened just above flows across awaits and covers everything up
            // to Complete, so any throw from here on rolls the writes back. The email check
            // compares NormalizedEmail with the upper-cased email and ignores the name-matched
            // user, so that user may keep its own address but no other account may hold it.
            if (!string.IsNullOrEmpty(userData.Email) && await _userManager.Users.AnyAsync(
                        a => a.NormalizedEmail == userData.Email.ToUpper()
                            && (existingUserFromAnotherSource == null || existingUserFromAnotherSource.Id != a.Id)))
            {
                throw new Exception(_localizer["Email {0} is already taken.", userData.Email]);
            }

            // An empty or missing display name falls back to the user name.
            string displayName = string.IsNullOrEmpty(userData.DisplayName) ? userData.Name : userData.DisplayName;

            // The adopted account's name, email and display name are overwritten with the OpenID
            // data.
            if (existingUserFromAnotherSource is not null)
            {
                existingUserFromAnotherSource.UserName = userData.Name;
                existingUserFromAnotherSource.Email = userData.Email;
                existingUserFromAnotherSource.DisplayName = displayName;
            }
            ZaldeTecUser user = existingUserFromAnotherSource ?? new()
            {
                UserName = userData.Name,
                DisplayName = displayName,
                Email = userData.Email,
                DateCreated = DateTime.UtcNow,
                IsActive = true
            };

            // A fresh object is created, while an adopted one is updated; either failure is thrown
            // with all error descriptions joined by spaces.
            IdentityResult result = existingUserFromAnotherSource is null
                ? await _userManager.CreateAsync(user)
                : await _userManager.UpdateAsync(user);

            if (!result.Succeeded)
            {
                throw new Exception(string.Join(" ", result.Errors.Select(s => s.Description)));
            }

            // The audit and mediator record ChangeType.Added in both cases, because from the
            // OpenID side this is a new user.
            _auditService.AddUserAuditLogs(user, ChangeType.Added);
            await _directoriesService.CreatePersonalDirectoryAsync(user);
            await _userMediator.Notify(user, ChangeType.Added, true);

            // The subject is stored as provider key, so the user's next login is found by the
            // first lookup and takes the update branch.
            IdentityResult loginResult = await _userManager.AddLoginAsync(
                user,
                new UserLoginInfo(
                    loginProvider: "OpenID",
                    providerKey: userData.Sub,
                    providerDisplayName: userData.Name));

            if (!loginResult.Succeeded)
            {
                throw new Exception(string.Join(" ", loginResult.Errors.Select(s => s.Description)));
            }

            // Only UserConnectorReferenceNotFoundConnectorException aborts the import. Any other
            // failed status is ignored and the transaction still completes.
            IOperationResult<bool> userConnectorReferenceResult = await _userConnectorService.AddUserConnectorReferenceByUserIdAsync(user.Id, connectorId, false);

            // Если создание ссылки на коннектор не сработало, то пробрасываем ошибку и откатываем транзакцию
            if (userConnectorReferenceResult.Status == StatusOperation.Exception && userConnectorReferenceResult.Exception is UserConnectorReferenceNotFoundConnectorException)
            {
                throw userConnectorReferenceResult.Exception;
            }

            // Without Complete, disposing the scope at method exit would roll back the created
            // user, login and reference.
            scope.Complete();

            return user;
        }
        else
        {            
            // An already linked user is refreshed outside any transaction, so each step below
            // persists on its own.
            string displayName = string.IsNullOrEmpty(userData.DisplayName) ? userData.Name : userData.DisplayName;
            existingUserFromOpenIdProvider.UserName = userData.Name;
            existingUserFromOpenIdProvider.Email = userData.Email;
            existingUserFromOpenIdProvider.DisplayName = displayName;
            // The audit entry is added before UpdateAsync runs, ahead of the success check.
            _auditService.AddUserAuditLogs(existingUserFromOpenIdProvider, ChangeType.Modified);
            IdentityResult result = await _userManager.UpdateAsync(existingUserFromOpenIdProvider);

            if (!result.Succeeded)
            {
                throw new Exception(string.Join(" ", result.Errors.Select(s => s.Description)));
            }

            // The personal directory is requested on every login of a linked user, not only at
            // creation.
            await _directoriesService.CreatePersonalDirectoryAsync(existingUserFromOpenIdProvider);
            await _userMediator.Notify(existingUserFromOpenIdProvider, ChangeType.Modified, true);

            return existingUserFromOpenIdProvider;
        }
    }

    /// <summary>
    /// Выполняет импорт пользователей из LDAP-каталога по коннектору
    /// </summary>
    /// <param name="connectorId">Идентификатор коннектора</param>
    [DisableConcurrentExecution(timeoutInSeconds: 0)]
    public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(int connectorId, CancellationToken cToken = default)
    {
        // DisableConcurrentExecution with a zero timeout makes Hangfire hold a lock per job so
        // that two runs never overlap.
        try
        {
            return await this.ImportUsersByTaskAsync(connectorId, cToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as information rather than as an error, then rethrown so the
            // background server sees the job as cancelled.
            this._logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {nameof(ImportLdapUserConcurrentDisabledAsync)}");

            throw;
        }
        catch (Exception ex)
        {
            // Other failures are logged and rethrown unchanged, so the caller or job framework
            // still sees the original exception.
            this._logger.LogError(ex, "Ошибка при выполнении ImportLdapUserConcurrentDisabledAsync");

            throw;
        }
    }

    /// <summary>
    /// Выполняет импорт пользователей из LDAP-каталога по коннектору
    /// </summary>
    /// <param name="userData">Коннектор LDAP</param>
    [DisableConcurrentExecution(timeoutInSeconds: 0)]
    [Obsolete("Используется для плавной миграции джобов. Удалить через версию")]
    public Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(LdapUserConnector userData, CancellationToken cToken)
    {
        // Only the connector's Id is used; its other settings are reloaded by the Id-based
        // overload.
        return ImportLdapUserConcurrentDisabledAsync(userData.Id, cToken);
    }

    /// <summary>
    /// Выполняет импорт пользователей из LDAP-каталога по коннектору
    /// </summary>
    /// <param name="connectorId">Идентификатор коннектора</param>
    /// <returns>Результат импорта</returns>
    public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(int connectorId, CancellationToken cToken)
    {
        try
        {
            // Same flow as the concurrency-guarded variant, but without the Hangfire lock, so
            // overlapping runs are possible.
            return await this.ImportUsersByTaskAsync(connectorId, cToken);
        }
        catch (OperationCanceledException)
        {
            this._logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {nameof(ImportLdapUserAsync)}");

            throw;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Ошибка при выполнении ImportLdapUserAsync");

            throw;
        }
    }

    /// <summary>
    /// Выполняет импорт пользователей из LDAP-каталога по коннектору
    /// </summary>
    /// <param name="userData">Коннектор LDAP</param>
    /// <returns>Результат импорта</returns>
    [Obsolete("Используется для плавной миграции джобов. Удалить через версию")]
    public Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(LdapUserConnector userData, CancellationToken cToken)
    {
        // Forwards the connector's Id to the Id-based overload.
        return ImportLdapUserAsync(userData.Id, cToken);
    }

    private Task<IOperationResult<CollectionActiveDirectoryImportData>> GetLdapUsersByConnectorAsync(LdapUserConnector setting, CancellationToken cToken = default)
    {
        // Wraps the single connector in a one-element sequence so the multi-connector catalog
        // import can be reused for one connector.
        return _ldapUserCatalog.ImportMultiConnectorsAsync((new[] { setting }).AsEnumerable(), cToken);
    }
}
