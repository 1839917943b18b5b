/*
 * Maintains the user security rules. It seeds the four default rules by fixed id and name,
 * replaces the whole user rule set inside one transaction, and maps legacy provider types onto the
 * Sqlite repository enum. Both rule methods build the same default name list and id list in
 * matching order, so position i of one pairs with position i of the other. Both also read the
 * DefaultRule enum values as the ids of custom rules. In UpdateSecurityRules, each return after
 * the transaction opens either commits it or rolls it back.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Usecases.Helpers.SecureTokenHelper;
using System.Collections.Concurrent;
using ZaldeTec.Core.Constants;
using ZaldeTec.Clickhouse.Models;
using ZiggyCreatures.Caching.Fusion;
using System.Net.Security;

using LegacySecurityProviderType = ZaldeTec.Core.Interfaces.Repos.ISecurityRuleRepository.SecurityProviderType;
using SecurityProviderType = ZaldeTec.Sqlite.Interfaces.Repos.ISecurityRuleRepository.SecurityProviderType;
using ZaldeTec.Models.Extensions;
using ZaldeTec.Usecases.Identity;
using ZALDETEC.ExternalUserImport.DTO;

namespace ZaldeTec.Services;


public partial class SecurityRuleService : ISecurityRuleService
{
    /// <summary>
    /// Looks up each default rule by name, then checks that the custom rules exist. If at least one
    /// default was found, it inserts the missing defaults and then deletes the ones that were
    /// found. It returns an empty successful array.
    /// </summary>
    async public Task<Result<SecurityRule[]>> AddDefaultSecurityRules()
    {
        List<string> namesDefault = new List<string>
            {DefaultResourceName.AdminRule.ToString(), DefaultResourceName.HrRule.ToString(),
                DefaultResourceName.EmpRule.ToString(), DefaultResourceName.DefaultExportDataRule.ToString()};
        List<int> defaultIds = new List<int> { AdministratorId, HrId, EmployeeId, DefaultExportDataRuleId };
        // Every DefaultRule enum member becomes an int id, so each member is expected to have a
        // Users-type row with that id.
        var customRulesIds = Enum.GetValues(typeof(ZaldeTec.Models.Enums.DefaultRule)).OfType<ZaldeTec.Models.Enums.DefaultRule>().Select(e => (int)e).ToList();
        var adminRule = await rulesRepo.GetOneOrDefault(r => r.RuleName == DefaultResourceName.AdminRule.ToString());
        var hrRule = await rulesRepo.GetOneOrDefault(r => r.RuleName == DefaultResourceName.HrRule.ToString());
        var empRule = await rulesRepo.GetOneOrDefault(r => r.RuleName == DefaultResourceName.EmpRule.ToString());
        var expRule = await rulesRepo.GetOneOrDefault(r => r.RuleName == DefaultResourceName.DefaultExportDataRule.ToString());

        // Precondition: the number of matching rows must equal the number of enum members. For
        // example, three members but two rows gives BadParams before anything is written.
        var custRules = await rulesRepo.GetAsync(r => r.SecurityType == ZaldeTec.Models.Enums.SecurityType.Users && customRulesIds.Contains(r.Id));
        if (custRules.Length != customRulesIds.Count)
            return Result.Failure<SecurityRule[]>(default, General.BadParams());

        if (adminRule is not null
            || hrRule is not null
            || empRule is not null
            || expRule is not null)
        {


            var defaultRules = await rulesRepo.GetAsync(r => r.SecurityType == ZaldeTec.Models.Enums.SecurityType.Users

            && !(r.Id == AdministratorId || r.Id == HrId || r.Id == EmployeeId || r.Id == DefaultExportDataRuleId)
            && defaultIds.Contains(r.Id));

            // The failure message joins the names of the returned rules that are also default
            // names.
            if (defaultIds.Intersect(defaultRules.Select(r => r.Id)).Any())
            {
                var badRuleNames = defaultRules.Where(r => namesDefault.Contains(r.RuleName)).Select(r => r.RuleName);
                return Result.Failure<SecurityRule[]>(default, General.BadParams(DefaultResourceName.RuleName, string.Join(",", badRuleNames)));
            }

            // Each missing default is inserted with its fixed id and IsSystem set. A default that
            // already exists contributes a completed task, so there are always four tasks to
            // await.
            await Task.WhenAll(
                adminRule is null ? rulesRepo.AddAndSave(new SecurityRule { Id = AdministratorId, RuleName = DefaultResourceName.AdminRule.ToString(), SecurityType = ZaldeTec.Models.Enums.SecurityType.Users, IsSystem = true }) : Task.CompletedTask,
                hrRule is null ? rulesRepo.AddAndSave(new SecurityRule { Id = HrId, RuleName = DefaultResourceName.HrRule.ToString(), SecurityType = ZaldeTec.Models.Enums.SecurityType.Users, IsSystem = true }) : Task.CompletedTask,
                empRule is null ? rulesRepo.AddAndSave(new SecurityRule { Id = EmployeeId, RuleName = DefaultResourceName.EmpRule.ToString(), SecurityType = ZaldeTec.Models.Enums.SecurityType.Users, IsSystem = true }) : Task.CompletedTask,
                expRule is null ? rulesRepo.AddAndSave(new SecurityRule { Id = DefaultExportDataRuleId, RuleName = DefaultResourceName.DefaultExportDataRule.ToString(), SecurityType = ZaldeTec.Models.Enums.SecurityType.Users, IsSystem = true }) : Task.CompletedTask);

        }

        // These deletes use the ids of rules that existed before the insert step, so newly
        // inserted defaults are untouched. ExecuteDeleteAsync runs in the database without loading
        // entities.
        if (adminRule is not null)
            await this.rulesRepo.GetQuery().Where(r => r.Id == adminRule.Id).ExecuteDeleteAsync();
        if (hrRule is not null)
            await this.rulesRepo.GetQuery().Where(r => r.Id == hrRule.Id).ExecuteDeleteAsync();
        if (empRule is not null)
            await this.rulesRepo.GetQuery().Where(r => r.Id == empRule.Id).ExecuteDeleteAsync();
        if (expRule is not null)
            await this.rulesRepo.GetQuery().Where(r => r.Id == expRule.Id).ExecuteDeleteAsync();
        return Result.Success(Array.Empty<SecurityRule>());
    }

    /// <summary>
    /// Replaces the Users-type rule set with rules inside a transaction. Rules is enumerated many
    /// times and its items are changed in place, so it must be a materialized collection.
    /// </summary>
    async public Task<Result<SecurityRule[]>> UpdateSecurityRules(IEnumerable<SecurityRule> rules)
    {
        List<string> namesDefault = new List<string>
            {DefaultResourceName.AdminRule.ToString(), DefaultResourceName.HrRule.ToString(),
                DefaultResourceName.EmpRule.ToString(), DefaultResourceName.DefaultExportDataRule.ToString()};
        List<int> defaultIds = new List<int> { AdministratorId, HrId, EmployeeId, DefaultExportDataRuleId };
        var customRulesIds = Enum.GetValues(typeof(ZaldeTec.Models.Enums.DefaultRule)).OfType<ZaldeTec.Models.Enums.DefaultRule>().Select(e => (int)e).ToList();

        rulesRepo.Context.BeginTrans();
        var dbRules = await rulesRepo
            .GetAsync(r => r.SecurityType == ZaldeTec.Models.Enums.SecurityType.Users
            && !defaultIds.Contains(r.Id));
        // The expected count starts at 1, or at the input size when no input id is a custom rule
        // id. Each duplicate name is then added. For example, three new rules with no clashes give
        // 3 and pass; one clash gives 4 and fails.
        int recordsProcessed = 1;
        if (!customRulesIds.Intersect(rules.Select(r => r.Id)).Any())
            recordsProcessed = rules.Count();

        // A duplicate is an input rule without a default id whose name matches an existing rule
        // that also has no default id.
        var duplicateRecordsCount = rules.Where(r => !defaultIds.Contains(r.Id) && dbRules.Any(rule => rule.RuleName == r.RuleName)).Count();
        recordsProcessed += duplicateRecordsCount;

        if (recordsProcessed != rules.Count())
        {
            rulesRepo.Context.RollbackTrans();
            var duplicateRecordsName = rules.Where(r => namesDefault.Contains(r.RuleName) && !dbRules.Any(rule => rule.RuleName == r.RuleName)).Select(r => r.RuleName);
            // The error key is the default name at the same position as the first input rule
            // carrying the first default name that no stored rule has.
            return Result.Failure<SecurityRule[]>(default, General.BadParams(namesDefault[rules.ToList().IndexOf(rules.FirstOrDefault(r => r.RuleName == duplicateRecordsName.FirstOrDefault()))], duplicateRecordsName.FirstOrDefault()));
        }


        if (recordsProcessed == rules.Count())
        {
            // Any stored rule whose id is absent from the input is removed. Its access rows are
            // deleted by SecurityRuleId before the rule itself, so no access row is left pointing
            // at a removed rule.
            List<int> deletedIds = (await this.rulesRepo.GetQuery().Where(r => dbRules.Select(db => db.Id).Contains(r.Id) && !rules.Select(r => r.Id).Contains(r.Id)).Select(r => r.Id).ToListAsync());
            deletedIds.ForEach(id =>
            {
                new SqliteAccessRepo(accessRepo.Context).GetQuery().Where(r => r.SecurityRuleId == id).ExecuteDelete();
                rulesRepo.GetQuery().Where(r => r.Id == id).ExecuteDelete();
            });
        }
        var count = 0;

        // Every id that is not a default id is reset to 0, so those rules are inserted as new rows
        // by the loop below.
        foreach (var rule in rules)
            rule.Id = defaultIds.Contains(rule.Id) ? rule.Id : 0;


        foreach (var rule in rules)
        {

            if (defaultIds.Contains(rule.Id))
            {
                // A default rule must sit at the index of its own name. For example, the rule with
                // AdministratorId at index 0 must be named AdminRule, or the transaction rolls
                // back.
                if (rule.RuleName != namesDefault[rules.ToList().IndexOf(rule)])
                {
                    rulesRepo.Context.RollbackTrans();
                    return Result.Failure<SecurityRule[]>(default, General.BadParams());
                }
                // The row is updated in place, and the number of affected rows is added to count.
                count += await rulesRepo.GetQuery().Where(r => r.Id == rule.Id).SetPropertyCalls(rule.RuleName).ExecuteUpdateAsync();
                continue;

            }
            // A nonzero id that is not a default id must belong to an existing non-default user
            // rule.
            if (rule.Id is not 0)
            {
                if (!dbRules.Select(r => r.Id).Contains(rule.Id))
                {
                    rulesRepo.Context.RollbackTrans();
                    return Result.Failure<SecurityRule[]>(default, General.BadParams());
                }
                count += await rulesRepo.GetQuery().Where(r => r.Id == rule.Id).SetPropertyCalls(rule.RuleName).ExecuteUpdateAsync();
                continue;
            }
            // New rules are inserted only when the input has no custom rule id; otherwise the
            // transaction rolls back with BadParams.
            if (!customRulesIds.Intersect(rules.Select(r => r.Id)).Any())
            {
                // A null result from AddAndSave is treated as a failed insert.
                if (await rulesRepo.AddAndSave(rule) is not null)
                {
                    count += 1;
                    continue;
                }
                else
                {
                    rulesRepo.Context.RollbackTrans();
                    return Result.Failure<SecurityRule[]>(default, General.OperationFailed());
                }
            }
            else
            {
                rulesRepo.Context.RollbackTrans();
                return Result.Failure<SecurityRule[]>(default, General.BadParams());
            }
        }


        // The commit happens only when the updated and inserted rows equal the expected count.
        // Success returns one rule whose Id holds that count.
        if (recordsProcessed == count)
        {
            rulesRepo.Context.CommitTrans();
            return Result.Success(new[] { new SecurityRule { Id = recordsProcessed } });
        }
        else
        {
            rulesRepo.Context.RollbackTrans();
            return Result.Failure<SecurityRule[]>();
        }
    }

    /// <summary>
    /// Maps AD, DefaultSql and Ldap one to one; any other value, including null, gives null.
    /// </summary>
    public SecurityProviderType? convertProviderType(LegacySecurityProviderType? type)
    {
        return type switch
        {
            LegacySecurityProviderType.AD => SecurityProviderType.AD,
            LegacySecurityProviderType.DefaultSql => SecurityProviderType.DefaultSql,
            LegacySecurityProviderType.Ldap => SecurityProviderType.Ldap,
            _ => null
        };
    }

    /// <summary>
    /// Immutable pair of application id and user id; the constructor rejects null for either value.
    /// </summary>
    private class AccessRecord
    {
        public AccessRecord(string applicationId, string userId)
        {
            ApplicationId = applicationId ?? throw new ArgumentNullException(nameof(applicationId));
            UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        }

        public string ApplicationId { get; }

        public string UserId { get; }
    }
}
