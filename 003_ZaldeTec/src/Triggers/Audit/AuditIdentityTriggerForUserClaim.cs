/*
 * Writes an audit row for each user claim change before it is saved. The claim's change-tracker
 * entry, the current HTTP user's name and the change type go to
 * AuditZaldeTecUserTrigger.CreateLog, and a non-null result is added to UsersAuditLogs. Because
 * this runs before the save, the added log row is part of the same pending save as the claim.
 */
using EntityFrameworkCore.Triggered;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using System.Diagnostics;

namespace ZaldeTec.Triggers.Audit
{
    public class AuditIdentityTriggerForUserClaim : IBeforeSaveTrigger<IdentityUserClaim<string>>
    {
        private readonly ApplicationIdentityDatabaseContext _context;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ILogger<AuditIdentityTriggerForUserClaim> _logger;

        public AuditIdentityTriggerForUserClaim(ApplicationIdentityDatabaseContext context, IHttpContextAccessor contextAccessor, ILogger<AuditIdentityTriggerForUserClaim> logger)
        {
            _context = context;
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        public Task BeforeSave(ITriggerContext<IdentityUserClaim<string>> context, CancellationToken cancellationToken)
        {
            var sw = new Stopwatch();
            sw.Start();

            var entry = _context.Entry(context.Entity);
            // Outside an HTTP request, or for a caller with no identity name, this chain yields
            // null, and the log's ModifiedBy is then null.
            var userName = _contextAccessor?.HttpContext?.User?.Identity?.Name;
            var log = AuditZaldeTecUserTrigger.CreateLog(entry, userName, context.ChangeType);
            if (log != null)
            {
                _context.UsersAuditLogs.Add(log);
            }

            sw.Stop();
            _logger.LogInformation("Время выполнения запроса {BeforeSaveName} - [{SwElapsedMilliseconds}] мс",
                "BeforeSave", sw.ElapsedMilliseconds);

            return Task.CompletedTask;
        }
    }
}
