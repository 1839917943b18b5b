/*
 * Audits user-to-role links before they are saved by reusing the shared CreateLog from
 * AuditZaldeTecUserTrigger. It builds a log from the link's tracked entry, the requesting user's
 * name and the change type. The log is added to UsersAuditLogs on the same context, so it is
 * stored by the save that changes the link.
 */
using EntityFrameworkCore.Triggered;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using System.Diagnostics;

namespace ZaldeTec.Triggers.Audit
{
    public class AuditIdentityTriggerUserRole : IBeforeSaveTrigger<IdentityUserRole<string>>
    {
        private readonly ApplicationIdentityDatabaseContext _context;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ILogger<AuditIdentityTriggerUserRole> _logger;

        public AuditIdentityTriggerUserRole(ApplicationIdentityDatabaseContext context, IHttpContextAccessor contextAccessor, ILogger<AuditIdentityTriggerUserRole> logger)
        {
            _context = context;
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        public Task BeforeSave(ITriggerContext<IdentityUserRole<string>> context, CancellationToken cancellationToken)
        {
            var sw = new Stopwatch();
            sw.Start();

            var entry = _context.Entry(context.Entity);
            var userName = _contextAccessor?.HttpContext?.User?.Identity?.Name;
            // CreateLog returns null when no auditable property produced a change line, so a link
            // whose audited values did not change writes no row.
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
