/*
 * Edits a stored security rule. It rejects a name already used by another rule, loads the
 * non-deleted record, and records which parameters changed. Then it copies the submitted values,
 * saves, writes an audit entry and schedules an access-refresh job for that rule. The nested
 * constants hold the string values of the default rule names.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Database;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Model;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Models;
using ZaldeTec.PredefinedGroups;
using ZaldeTec.Services.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Services;

public partial class SecurityRuleService : ISecurityRuleService
{
    /// <summary>
    /// Code that checks rule names must match these string values, which do not always spell out
    /// the constant name, e.g. READ_THEMES holds "ReadAllThemes".
    /// </summary>
    public static class DefaultRulesNamesValues
    {
        public const string ADMIN = "Admin";
        public const string ALL_RIGHTS_TO_APP_IN_PERSONAL_DIRECTORY = "AllRightsToAppInPersonalDirectory";
        public const string CREATE_APP = "CreateApp";
        public const string CREATE_DASHBOARDS_IN_PUBLISHED_APP = "CreateDashboardsInPublishedApp";
        public const string CREATE_SET = "CreateSet";
        public const string CREATE_SOURCES = "CreateSources";
        public const string DIRECTORY = "Directory";
        public const string EXPORT_DATA = "ExportData";
        public const string OWNER = "Owner";
        public const string USER_NAME = "UserName";
        public const string OWNER_PUBLISH_DUPLICATE = "OwnerPublishDuplicate";
        public const string READ_ALL_DASHBOARDS_IN_PUBLISHED_APP = "ReadAllDashboardsInPublishedApp";
        public const string VISUALIZATION = "Visualization";
        public const string READ_ALL_DATASETS_IN_PUBLISHED_APP = "ReadAllDatasetsInPublishedApp";
        public const string CREATE_THEME = "CreateTheme";
        public const string DUPLICATE_THEMES = "DublicateThemes";
        public const string READ_THEMES = "ReadAllThemes";
    }

    public async Task<IOperationResult<SecurityRule>> EditAsync(SecurityRule entity, int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // The rule being edited is excluded by id, but deleted rules are not filtered out, so
            // a deleted rule's name still blocks the edit.
            if (await _dbContext.SecurityRules.AnyAsync(a => a.Name == entity.Name && a.Id != id, cancellationToken))
            {
                return OperationResult.Error<SecurityRule>(new Exception(_localizerShared["RuleNameAlreadyExist", entity.Name].ToString()));
            }

            var existing = await _dbContext.SecurityRules.FirstOrDefaultAsync(f => f.Id == id && f.IsDeleted == false, cancellationToken);

            if (existing == null)
            {
                // A missing or deleted rule is audited as a failure before NotFound is returned
                // with the submitted entity.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Edit, ImportanceLevel.Medium, nameof(SecurityRule), entity.Name, id.ToString(), status: "Failed", message: "SecurityRule is not found");
                return OperationResult.NotFound<SecurityRule>(new Exception(_localizerShared["NotFound"].ToString()), entity);
            }

            // Computed before any mapping, so it compares the incoming values with the stored
            // ones.
            var changedParameters = await DetermineChangedParameters(entity, existing);

            // For any type other than Other, the stored type and creation date are forced onto the
            // input so the mapping cannot change them. For Other rules only Enable is applied and
            // all other submitted edits are ignored.
            if (existing.SecurityRuleType != SecurityRuleType.Other)
            {
                entity.SecurityRuleType = existing.SecurityRuleType;
                entity.DateCreated = existing.DateCreated;
                _mapper.Map(entity, existing);
                // Runs after mapping, so it acts on the filters just copied from the input.
                ResetJoinForFirstFilter(existing.ResourceFilter);
                ResetJoinForFirstFilter(existing.UserFilter);
            }
            else
            {
                existing.Enable = entity.Enable;
            }
            existing.DateModified = DateTime.UtcNow;
            existing.ModifiedBy = _usersService.GetCurrentUserName();
            // Restores the key to the id argument whatever Id the mapped input carried.
            existing.Id = id;
            
            _dbContext.Update(existing);
            await _dbContext.SaveChangesAsync(cancellationToken);
            // The success result wraps the submitted entity, not the saved record.
            var successResult = OperationResult.Success(entity);
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Edit, ImportanceLevel.Medium, nameof(SecurityRule), entity.Name, id.ToString(), changedParameters, "Success", "Security rule was edited");
            // Rule 7 gives "saving_accesses_by_rule_7", so repeated edits replace one job instead
            // of adding new ones.
            var jobID = string.Format("saving_accesses_by_rule_{0}", existing.Id);

            _backgroundProcessing.AddOrUpdate(
                jobID: jobID,
                methodCall: () => this.UpdateAccessesByRuleAsync(existing),
                //set CRON to February 31st at 00:00, a date that never occurs, so the UpdateAccessesByRuleAsync job runs only when started manually.
                cronExpression: "0 0 31 2 0",
                queue: string.Empty, true
            );
            return successResult;

        }
        catch (Exception ex)
        {
            // Failures after SaveChangesAsync, such as job registration, still return Error
            // although the edit was saved.
            _logger.LogError(ex, "An error occurred while updating security rule");
            return OperationResult.Error<SecurityRule>(ex);
        }
    }
}
