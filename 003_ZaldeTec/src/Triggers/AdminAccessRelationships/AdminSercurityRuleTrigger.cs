/*
 * After an AdminSecurityRule row is inserted or updated, the trigger hands the saved entity to the
 * admin access relationships service, which adds or removes the related relationships, and then
 * logs the elapsed milliseconds. A deleted rule matches no case in the switch, so a delete only
 * produces the timing log.
 */
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.Models.Admin;
using ZaldeTec.Services.Interfaces;
using System.Diagnostics;

namespace ZaldeTec.Triggers.AdminAccessRelationships
{
    /// <summary>
    /// Триггер для AdminSecurityRule
    /// </summary>
    public class AdminSercurityRuleTrigger : IAfterSaveTrigger<AdminSecurityRule>
    {
        private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
        private readonly ILogger<AdminSercurityRuleTrigger> _logger;

        public AdminSercurityRuleTrigger(IAdminAccessRelationshipsService adminAccessRelationshipsService, ILogger<AdminSercurityRuleTrigger> logger)
        {
            _adminAccessRelationshipsService = adminAccessRelationshipsService;
            _logger = logger;
        }

        public async Task AfterSave(ITriggerContext<AdminSecurityRule> context, CancellationToken cancellationToken)
        {
            var sw = new Stopwatch();
            sw.Start();

            switch (context.ChangeType)
            {
                case ChangeType.Insert:
                case ChangeType.Update:
                    // The whole entity is passed, not just its key, so the service sees the values
                    // as they stand after the save.
                    await _adminAccessRelationshipsService.AddOrRemoveAsync(context.Entity, cancellationToken);
                    break;
            }

            sw.Stop();
            _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс",
                "AfterSave", sw.ElapsedMilliseconds);
        }
    }
}
