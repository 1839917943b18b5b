/*
 * Creates and updates admin panel security rules, and refuses any rule whose matrix gives a key a
 * modifier that is not listed as available for that key in persistent data. Both entry points
 * stamp user and date fields and persist through the repository. Each then passes the saved rule
 * to the access-relationships service and writes a security audit record with the parameters
 * involved. Any exception is audited as an error and returned as an error result rather than
 * thrown. Create records every submitted value, while Update compares against the stored row and
 * records only the differences.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.OpenApi.Extensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions.Objects;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.CustomExceptions;
using ZaldeTec.CustomExceptions.Exceptions;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Admin;
using ZaldeTec.Repositories.Interfaces.Admin;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

/// <summary>
/// The database context is used only to read the stored rule in UpdateAsync; all writes go through
/// the repository.
/// </summary>
public sealed class AdminSecurityRulesService(
    ZaldeTecDatabaseContext db,
    IUsersService usersService,
    IMapper mapper,
    IStringLocalizer<AdminSecurityRule> localizer,
    IPersistentDataService persistentDataService,
    IAdminAccessRelationshipsService adminAccessRelationshipsService,
    IAuditService auditService,
    IAdminSecurityRulesRepository adminSecurityRulesRepository)
{
    public async Task<IOperationResult<AdminSecurityRule>> CreateAsync(AdminSecurityRule entity, CancellationToken cancellationToken = default)
    {
        // Built before the try so the catch block can audit the attempted values too. The matrix
        // is recorded as key display names only, so keys A and B give "A, B" and their modifiers
        // are not logged.
        var changedParameters = new List<ChangedParameterRecord>()
        {
            new() { ParameterName = nameof(AdminSecurityRule.Name), Value = entity.Name },
            new() { ParameterName = nameof(AdminSecurityRule.Description), Value = entity.Description ?? string.Empty },
            new() { ParameterName = nameof(AdminSecurityRule.Enable), Value = entity.Enable.ToString() },
            new()
            {
                ParameterName = nameof(AdminSecurityRule.UserFilter),
                Value = SecurityFilterHelper.SecurityFiltersAsString(entity.UserFilter)
            },
            new()
            {
                ParameterName = nameof(AdminSecurityRule.Matrix),
                Value = string.Join(", ", entity.Matrix.ToList().Select(p => p.Key.GetDisplayName()))
            },
        };
        try
        {
            // If rule contains unavailable modifiers, then we should not create the rule
            if (ContainsInvalidModifiers(entity))
            {
                // Unlike UpdateAsync, this rejection returns without writing any audit record.
                return OperationResult.Error<AdminSecurityRule>(new InvalidOperationException(localizer["InvalidModifiers"]));
            }
            entity.CreatedBy = await usersService.GetCurrentUserIdAsync();
            var creationResult = await adminSecurityRulesRepository.CreateAsync(entity, cancellationToken);
            // result starts as the repository outcome and is replaced below only when the
            // relationships call returns a non-null result.
            IOperationResult<AdminSecurityRule> result = creationResult;
            IOperationResult<AdminSecurityRule> relationshipsResult = await adminAccessRelationshipsService
                .AddOrRemoveAsync(result.Result, cancellationToken);
            // A non-null relationships result becomes the returned value, so its success or error
            // is what the caller sees.
            result = relationshipsResult ?? result;

            // entity.Id is read after the repository call, so the audit carries whatever Id the
            // repository left on the entity.
            await auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.CreateAdminPanelRule, ImportanceLevel.Info, nameof(AdminSecurityRule), entity.Name,
                entity.Id.ToString(), changedParameters: changedParameters,
                messageResult: "Admin panel rule was created");
            return result;
        }
        catch (Exception exc)
        {
            // The error record has no entity id, since the failure may have happened before one
            // existed.
            await auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.CreateAdminPanelRule, nameof(AdminSecurityRule), entity.Name,
                changedParameters: changedParameters,
                messageResult: "An error occurred while creating AdminSecurityRule");
            return OperationResult.Error<AdminSecurityRule>(exc);
        }
    }

    public async Task<IOperationResult<AdminSecurityRule>> UpdateAsync(int id, AdminSecurityRule entity, CancellationToken cancellationToken = default)
    {
        var loggableAction = SecurityLoggableAction.UpdateAdminRule;
        var entityName = entity.Name;
        var entityId = id.ToString();
        var changedParameters = new List<ChangedParameterRecord>();
        try
        {
            // If rule contains unavailable modifiers, then we should not update the rule
            if (ContainsInvalidModifiers(entity))
            {
                // A rejected update is audited as a Warning with status "Failed" before the error
                // is returned.
                await auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Warning, nameof(AdminSecurityRule), entityName, entityId,
                    resultStatus: "Failed", messageResult: "Admin panel access rule contains unavailable modifiers!");
                return OperationResult.Error<AdminSecurityRule>(new InvalidOperationException(localizer["InvalidModifiers"]));
            }

            // FindAsync looks up by primary key. If no row is found, nothing is stamped and
            // changedParameters stays empty, but the repository update still runs.
            var existingRule = await db.AdminSecurityRules.FindAsync(new object[] { id }, cancellationToken);
            if (existingRule != null)
            {
                // Build audit log
                entity.Id = id;
                entity.DateModified = DateTime.UtcNow;
                entity.ModifiedBy = await usersService.GetCurrentUserIdAsync();
                // Creation fields are copied from the stored row so the incoming entity cannot
                // overwrite them.
                entity.DateCreated = existingRule.DateCreated;
                entity.CreatedBy = existingRule.CreatedBy;
                // The diff runs after stamping; the stamped date and user fields are not among the
                // compared properties.
                changedParameters = DetermineChangedParameters(entity, existingRule);
            }

            var updateResult = await adminSecurityRulesRepository.UpdateAsync(id, entity, cancellationToken);

            // The cast to the concrete type allows ResultMessage to be set. A different runtime
            // type throws InvalidCastException, which the catch turns into an error result.
            var result = (OperationResult<AdminSecurityRule>)updateResult;

            IOperationResult<AdminSecurityRule> relationshipsResult = await adminAccessRelationshipsService
                .AddOrRemoveAsync(result.Result, cancellationToken);
            // The repository message wins. The relationships message fills it only when that
            // message is null, and updateResult is the same object, so the caller sees it.
            result.ResultMessage ??= relationshipsResult?.ResultMessage;

            await auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Info, nameof(AdminSecurityRule), entityName, entityId,
                changedParameters: changedParameters, messageResult: "Admin panel rule was updated");
            return updateResult;
        }
        catch (Exception exc)
        {
            await auditService.AddSecurityAuditRecordErrorAsync(loggableAction, nameof(AdminSecurityRule), entityName, entityId,
                changedParameters, "An error occurred while updating AdminSecurityRule");
            return OperationResult.Error<AdminSecurityRule>(exc);
        }
    }
    /// <summary>
    /// Compares the incoming rule with the stored one field by field and adds one record, holding
    /// the old and new value, for each field that differs.
    /// </summary>
    private List<ChangedParameterRecord> DetermineChangedParameters(AdminSecurityRule target, AdminSecurityRule existing)
    {
        var changedParameters = new List<ChangedParameterRecord>();
        if (existing.Name != target.Name)
        {
            changedParameters.Add(new ChangedParameterRecord(
                nameof(AdminSecurityRule.Name),
                existing.Name, target.Name));
        }

        if (existing.Description != target.Description)
        {
            changedParameters.Add(new ChangedParameterRecord(
                nameof(AdminSecurityRule.Description),
                existing.Description, target.Description));
        }

        if (existing.Enable != target.Enable)
        {
            changedParameters.Add(new ChangedParameterRecord(
                nameof(AdminSecurityRule.Enable),
                (!existing.Enable).ToString(), (!target.Enable).ToString()));
        }

        // Filters are compared through the same string form that CreateAsync records, so only a
        // change in that text counts.
        var existingUserFilterString = SecurityFilterHelper.SecurityFiltersAsString(existing.UserFilter);
        var targetUserFilterString = SecurityFilterHelper.SecurityFiltersAsString(target.UserFilter);
        if (existingUserFilterString != targetUserFilterString)
        {
            changedParameters.Add(new ChangedParameterRecord(
                nameof(AdminSecurityRule.UserFilter),
                existingUserFilterString, targetUserFilterString));
        }

        // Matrices are compared only by their joined key names in order. Keys [A, B] against [B,
        // A] give "A, B" against "B, A" and count as a change, but a change to modifiers alone
        // goes undetected.
        var existingMatrixString = string.Join(", ", existing.Matrix.ToList().Select(p => p.Key.GetDisplayName()));

        var targetMatrixString = string.Join(", ", target.Matrix.ToList().Select(p => p.Key.GetDisplayName()));

        if (existingMatrixString != targetMatrixString)
            changedParameters.Add(new ChangedParameterRecord(nameof(AdminSecurityRule.Matrix),
                existingMatrixString, targetMatrixString
            ));
        return changedParameters;
    }
    private bool ContainsInvalidModifiers(AdminSecurityRule rule)
    {
        // For each matrix entry, the entry's modifiers are subtracted from the modifiers available
        // for its key, and any leftover means the rule is invalid. Modifiers {Read, Delete}
        // against available {Read} leave {Delete}, so this returns true, and an empty matrix
        // returns false.
        return rule.Matrix.Any(x => x.Modifiers.Select(y => y.Modifier)
            .Except(persistentDataService.AdminPageModifiers[x.Key]).Any());
    }
}
