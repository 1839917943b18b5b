/*
 * Creates and updates admin panel security rules, checking each rule's permission matrix against
 * allowed modifiers, saving through a repository and writing a security audit record for every
 * outcome. Both public methods follow the same path: validate modifiers, stamp the current user,
 * persist, let the access relationship service react to the saved rule, then audit. Failures
 * anywhere inside the try block are caught, audited as errors and returned as an error operation
 * result rather than thrown. Updates compare the stored rule with the incoming one so that only
 * changed fields reach the audit log.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.OpenApi.Extensions;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Interfaces.Admin;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services;

public sealed class AdminSecurityRulesService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Source of the allowed modifiers per matrix key, read by ContainsInvalidModifiers.
    /// </summary>
    private readonly IPersistentDataService _persistentDataService;
    /// <summary>
    /// Called with every saved rule, after create and after update, so access relationships follow
    /// the rule's current state.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
    private readonly IAuditService _auditService;
    private readonly IAdminSecurityRulesRepository _adminSecurityRulesRepository;

    public AdminSecurityRulesService(ZaldeTecDatabaseContext db, IUsersService usersService, IStringLocalizer<SharedResource> localizer, IPersistentDataService persistentDataService, IAdminAccessRelationshipsService adminAccessRelationshipsService, IAuditService auditService, IAdminSecurityRulesRepository adminSecurityRulesRepository)
    {
        _db = db;
        _usersService = usersService;
        _localizer = localizer;
        _persistentDataService = persistentDataService;
        _adminAccessRelationshipsService = adminAccessRelationshipsService;
        _auditService = auditService;
        _adminSecurityRulesRepository = adminSecurityRulesRepository;
    }    

    /// <summary>
    /// Validates, stamps CreatedBy, saves the rule and syncs access relationships, then returns the
    /// resulting operation result.
    /// </summary>
    public async Task<IOperationResult<AdminSecurityRule>> CreateAsync(AdminSecurityRule entity, CancellationToken cancellationToken = default)
    {
        // Built before the try block so that the error audit in the catch can report the same
        // parameter snapshot as the success audit.
        var auditRecordParameters = new List<ChangedParameterRecord>
        {
            new()
            {
                ParameterName = nameof(entity.Name),
                Value = entity.Name
            }
        };

        auditRecordParameters.Add(new ChangedParameterRecord
        {
            ParameterName = nameof(entity.Description),
            Value = entity.Description ?? ""
        });

        auditRecordParameters.Add(new ChangedParameterRecord
        {
            ParameterName = nameof(entity.Enable),
            Value = entity.Enable.ToString()
        });

        auditRecordParameters.Add(new ChangedParameterRecord
        {
            ParameterName = nameof(entity.UserFilter),
            Value = SecurityFilterHelper.SecurityFiltersAsString(entity.UserFilter)
        });

        // Lists the display name of each matrix key, e.g. keys shown as "Users" and "Logs" give
        // "Users, Logs"; modifiers are not included.
        auditRecordParameters.Add(new ChangedParameterRecord
        {
            ParameterName = nameof(entity.Matrix),
            Value = string.Join(", ", entity.Matrix.ToList().Select(p => p.Key.GetDisplayName()))
        });

        try
        {
            // Rejection happens before anything is saved, and this path returns without writing an
            // audit record.
            if (ContainsInvalidModifiers(entity))
            {
                return OperationResult.Error<AdminSecurityRule>(new InvalidOperationException(_localizer["AdminSecurityRule.InvalidModifiers"])!);
            }

            entity.CreatedBy = await _usersService.GetCurrentUserIdAsync();

            var result = await _adminSecurityRulesRepository.CreateAsync(entity, cancellationToken);

            IOperationResult<AdminSecurityRule> rule = result;

            // Receives the saved rule from the repository result, not the incoming entity, so
            // values set during saving are what the relationship service sees.
            var operationResultAccessChange = await _adminAccessRelationshipsService.AddOrRemoveAsync(rule.Result, cancellationToken);

            // A non-null result from the relationship service replaces the repository result as
            // the value returned to the caller.
            rule = operationResultAccessChange ?? rule;

            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.AdminSecurityRuleCreated, Core.Enums.ImportanceLevel.Info,
                "AdminSecurityRule", entity.Name, entity.Id.ToString(), auditRecordParameters, "Success",
                "Admin panel rule was created");

            return rule;
        }
        catch (Exception exception)
        {
            await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.AdminSecurityRuleCreated,
                "AdminSecurityRule", entity.Name, null,
                auditRecordParameters,
                "An error occurred while creating AdminSecurityRule");

            return OperationResult.Error<AdminSecurityRule>(exception);
        }
    }

    /// <summary>
    /// The id argument is the key used for both lookup and save; entity.Id is overwritten with it
    /// only when a stored rule is found.
    /// </summary>
    public async Task<IOperationResult<AdminSecurityRule>> UpdateAsync(int id, AdminSecurityRule entity,
        CancellationToken cancellationToken = default)
    {
        var actionName = SecurityLoggableAction.AdminSecurityRuleEdited;
        var itemName = entity.Name;
        var itemId = id.ToString();
        // Stays empty unless a stored rule exists, so an update of an unknown id is audited with
        // no parameters.
        var auditRecordParameters = new List<ChangedParameterRecord>();

        try
        {
            // Unlike CreateAsync, a rejected update is audited with Error importance before
            // returning.
            if (ContainsInvalidModifiers(entity))
            {
                await _auditService.AddSecurityAuditRecordAsync(actionName, Core.Enums.ImportanceLevel.Error, 
                    "AdminSecurityRule", itemName, itemId, null,
                    "Failed", "Admin panel access rule contains unavailable modifiers!");

                return OperationResult.Error<AdminSecurityRule>(new InvalidOperationException(_localizer["AdminSecurityRule.InvalidModifiers"])!);
            }

            // FindAsync may return a tracked instance, which is only read here to copy creation
            // data and compute the diff.
            var localEntity = await _db.AdminSecurityRules.FindAsync(new object[] { id }, cancellationToken);

            if (localEntity != null)
            {
                entity.Id = id;
                entity.DateModified = DateTime.UtcNow;
                entity.ModifiedBy = await _usersService.GetCurrentUserIdAsync();
                // Creation date and creator are taken from the stored rule so the incoming entity
                // cannot change them.
                entity.DateCreated = localEntity.DateCreated;
                entity.CreatedBy = localEntity.CreatedBy;
                auditRecordParameters = DetermineChangedParameters(entity, localEntity);
            }

            // Runs even when no stored rule was found; what happens then is up to the repository's
            // result.
            var updateResult = await _adminSecurityRulesRepository.UpdateAsync(id, entity, cancellationToken);

            IOperationResult<AdminSecurityRule> operationResultUpdate = updateResult;
            var operationResult = await _adminAccessRelationshipsService.AddOrRemoveAsync(operationResultUpdate.Result, cancellationToken);

            // Keeps the update's own message if it has one and otherwise falls back to the
            // relationship service's message.
            operationResultUpdate.ResultMessage ??= operationResult?.ResultMessage;

            await _auditService.AddSecurityAuditRecordAsync(actionName, Core.Enums.ImportanceLevel.Info,
                "AdminSecurityRule", itemName, itemId, auditRecordParameters, "Success",
                "Admin panel rule was updated");

            return operationResultUpdate;
        }
        catch (Exception exception)
        {
            await _auditService.AddSecurityAuditRecordErrorAsync(actionName, "AdminSecurityRule", itemName, itemId,
                auditRecordParameters, "An error occurred while updating AdminSecurityRule");

            return OperationResult.Error<AdminSecurityRule>(exception);
        }
    }

    /// <summary>
    /// Returns one record per changed field, with Value holding the stored value and NewValue the
    /// incoming one; unchanged fields produce no record.
    /// </summary>
    private List<ChangedParameterRecord> DetermineChangedParameters(AdminSecurityRule target, AdminSecurityRule existing)
    {
        var parameters = new List<ChangedParameterRecord>();

        if (existing.Name != target.Name)
        {
            parameters.Add(new ChangedParameterRecord
            {
                ParameterName = nameof(target.Name),
                Value = existing.Name,
                NewValue = target.Name
            });
        }

        if (existing.Description != target.Description)
        {
            parameters.Add(new ChangedParameterRecord()
            {
                ParameterName = nameof(target.Description),
                Value = existing.Description,
                NewValue = target.Description
            });
        }

        if (existing.Enable != target.Enable)
        {
            parameters.Add(new ChangedParameterRecord()
            {
                ParameterName = nameof(target.Enable),
                Value = (!existing.Enable).ToString(),
                NewValue = (!target.Enable).ToString()
            });
        }

        // Filters are compared by their string form, so two filters that render the same count as
        // unchanged.
        var securityFilterOld = SecurityFilterHelper.SecurityFiltersAsString(existing.UserFilter);
        var securityFilterNew = SecurityFilterHelper.SecurityFiltersAsString(target.UserFilter);

        if (securityFilterOld != securityFilterNew)
        {
            parameters.Add(new ChangedParameterRecord()
            {
                ParameterName = nameof(target.UserFilter),
                Value = securityFilterOld,
                NewValue = securityFilterNew
            });
        }

        // Only the joined key names are compared, so the keys must match in both content and order
        // for no Matrix record to be made.
        var permissionValueOld = string.Join(", ", existing.Matrix.ToList().Select(p => p.Key.GetDisplayName()));
        var permissionValueNew = string.Join(", ", target.Matrix.ToList().Select(p => p.Key.GetDisplayName()));

        if (permissionValueOld != permissionValueNew)
        {
            parameters.Add(new ChangedParameterRecord()
            {
                ParameterName = nameof(target.Matrix),
                Value = permissionValueOld,
                NewValue = permissionValueNew
            });
        }

        return parameters;
    }

    /// <summary>
    /// True when any matrix entry lists a modifier that is not in the allowed set for that entry's
    /// key.
    /// </summary>
    private bool ContainsInvalidModifiers(AdminSecurityRule rule)
    {
        // Example: if a key allows modifiers {A, B} and the entry lists {A, C}, Except leaves {C},
        // so Any is true and the rule is rejected.
        return rule.Matrix.Any(x =>
            x.Modifiers.Select(y => y.Modifier).Except(_persistentDataService.AdminPageModifiers[x.Key])
                .Any());
    }

}
