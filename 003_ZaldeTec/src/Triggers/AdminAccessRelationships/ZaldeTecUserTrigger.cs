/*
 * Keeps admin access relationships in step with ZaldeTecUser rows after each save. Inserts and
 * updates ask the service to add or remove relationships for the user's Id. Any other change type,
 * which is a delete, removes them. The time taken by the service call is logged afterwards.
 */
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;
using System.Diagnostics;
using System.Linq.Expressions;

namespace ZaldeTec.Triggers.AdminAccessRelationships
{
    /// <summary>
    /// Триггер для ZaldeTecUser
    /// </summary>
    public class ZaldeTecUserTrigger : IAfterSaveTrigger<ZaldeTecUser>
    {
        private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
        private readonly ILogger<ZaldeTecUserTrigger> _logger;

        public ZaldeTecUserTrigger(IAdminAccessRelationshipsService adminAccessRelationshipsService, ILogger<ZaldeTecUserTrigger> logger)
        {
            _adminAccessRelationshipsService = adminAccessRelationshipsService;
            _logger = logger;
        }

        public async Task AfterSave(ITriggerContext<ZaldeTecUser> context, CancellationToken cancellationToken)
        {
            var sw = new Stopwatch();
            sw.Start();

            switch (context.ChangeType)
            {
                case ChangeType.Insert:
                case ChangeType.Update:
                    await _adminAccessRelationshipsService.AddOrRemoveAsync(context.Entity.Id, cancellationToken);
                    break;
                default:
                    // Only the Id is passed on this branch, and the service is asked to drop that
                    // user's relationships rather than work out which to add or remove.
                    await _adminAccessRelationshipsService.RemoveAsync(context.Entity.Id, cancellationToken);
                    break;
            }

            sw.Stop();
            _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс",
                "AfterSave", sw.ElapsedMilliseconds);
        }
    }
}
