/*
 * Before a new access record is saved, applies the default rules that follow from a Read access on
 * an application or a directory. Any other change type, permission or resource kind is left alone,
 * and the elapsed time is logged in every case.
 */
using System.Diagnostics;
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Triggers.Rules;

/// <summary>
/// Триггер автоматического назначения доступов
/// </summary>
[System.Obsolete("Будет скоро удалено")]
public class RuleTriggerForAccess : IBeforeSaveTrigger<AccessRelationship>
{
    private readonly SecurityRuleService _securityRuleService;
    private readonly ILogger<RuleTriggerForAccess> _logger;
    
    public RuleTriggerForAccess(SecurityRuleService securityRuleService, ILogger<RuleTriggerForAccess> logger)
    {
        _securityRuleService = securityRuleService;
        _logger = logger;
    }
    
    public async Task BeforeSave(ITriggerContext<AccessRelationship> context, CancellationToken cancellationToken)
    {
        var sw = new Stopwatch();
        sw.Start();
        if (context.ChangeType == ChangeType.Added && context.Entity.AllowOperation == AllowOperationType.Read)
        {
            // The new access is wrapped in a one-element list because the service method takes a
            // batch. The accesses it returns are not kept here, NotSave is passed, and this
            // trigger makes no save call of its own.
            if (context.Entity.Resource is ResourceType.Application or ResourceType.Directory)
            {
                // такой мержд выглядит более наглядней, потому что отделяет доступ на приложение от доступа на папку
                // и позволяет триггерам работать с каждым по отдельности
                await _securityRuleService.ApplyDefaultRulesByCreateAccess(new List<AccessRelationship>(){context.Entity},
                    SaveOption.NotSave);
            }
        }
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс", nameof(BeforeSave), sw.ElapsedMilliseconds);
    }
}
