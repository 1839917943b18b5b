/*
 * Builds audit entries for ZaldeTecUser changes before they reach the database, and exposes the
 * static CreateLog that the claim and role audit triggers also call. BeforeSave resolves the
 * entity's change-tracker entry and the HTTP user's name and passes them to CreateLog. Any
 * UsersAuditLog it returns is added to the same context, so it is written in the pending save.
 * CreateLog walks the entry's properties once, collecting a text fragment for each auditable
 * property and noting the entity id along the way.
 */
using EntityFrameworkCore.Triggered;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.IdentityModel;
using System.Diagnostics;
using System.Text;

namespace ZaldeTec.Triggers.Audit
{
    /// <summary>
    /// Audits ZaldeTecUser changes before saving. CreateLog is shared with the claim and role audit
    /// triggers.
    /// </summary>
    public class AuditZaldeTecUserTrigger : IBeforeSaveTrigger<ZaldeTecUser>
    {
        private readonly ApplicationIdentityDatabaseContext _context;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ILogger<AuditZaldeTecUserTrigger> _logger;

        public AuditZaldeTecUserTrigger(ApplicationIdentityDatabaseContext context, IHttpContextAccessor contextAccessor, ILogger<AuditZaldeTecUserTrigger> logger)
        {
            _context = context;
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        public Task BeforeSave(ITriggerContext<ZaldeTecUser> context, CancellationToken cancellationToken)
        {
            var sw = new Stopwatch();
            sw.Start();

            var entry = _context.Entry(context.Entity);
            var userName = _contextAccessor?.HttpContext?.User?.Identity?.Name;
            var log = CreateLog(entry, userName, context.ChangeType);
            if (log != null)
            {
                _context.UsersAuditLogs.Add(log);
            }

            sw.Stop();
            _logger.LogInformation("Время выполнения запроса {BeforeSaveName} - [{SwElapsedMilliseconds}] мс",
                "BeforeSave", sw.ElapsedMilliseconds);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns null when nothing was recorded. For example, an update that changes Email from
        /// a@x to b@x, with no other audited difference, gives Changes "Name [Email] Origin [a@x]
        /// Current [b@x] " and ActionType "Update".
        /// </summary>
        public static UsersAuditLog CreateLog(EntityEntry entry, string username, ChangeType changeType)
        {
            var countChanges = 0;
            string entityId = null;
            var changes = new StringBuilder();
            foreach (var propertyEntry in entry.Properties)
            {
                if (propertyEntry.IsAuditable())
                {
                    switch (changeType)
                    {
                        case ChangeType.Insert:
                            changes.Append($"Name [{propertyEntry.Metadata.Name}] Current [{propertyEntry.CurrentValue}] ");
                            countChanges++;
                            break;
                        case ChangeType.Update:
                            // On update, a property whose original value is null is skipped, so a
                            // change from null to a value adds no fragment.
                            if (propertyEntry.OriginalValue != null &&
                                !propertyEntry.OriginalValue.Equals(propertyEntry.CurrentValue))
                            {
                                changes.Append($"Name [{propertyEntry.Metadata.Name}] Origin [{propertyEntry.OriginalValue}] Current [{propertyEntry.CurrentValue}] ");
                                countChanges++;
                            }
                            break;
                        case ChangeType.Delete:
                            changes.Append($"Name [{propertyEntry.Metadata.Name}] Origin [{propertyEntry.OriginalValue}] ");
                            countChanges++;
                            break;
                    }
                }

                if (propertyEntry.IsEntityIdKey())
                {
                    // The cast requires this property to hold a string or null, and a value found
                    // here takes precedence over the primary key fallback below.
                    entityId = (string)propertyEntry.CurrentValue;
                }
            }

            if (countChanges == 0)
                return null;

            var log = new UsersAuditLog
            {
                ActionType = changeType.ToString(),
                EntityId = entityId ?? entry.Properties.First(p => p.Metadata.IsPrimaryKey()).CurrentValue.ToString(),
                EntityName = entry.Metadata.ClrType.Name,
                ModifiedBy = username,
                DateModified = DateTime.UtcNow,
                Changes = changes.ToString()
            };

            return log;
        }

    }
}
