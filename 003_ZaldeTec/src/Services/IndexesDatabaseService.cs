/*
 * Rebuilds database indexes through the EF Core context, either one index by name or all indexes
 * of one table. Both paths wrap the escaped name in double quotes, raise the context's command
 * timeout and run a raw REINDEX command; the async path logs cancellation and other failures, then
 * rethrows them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Services
{
    public sealed class IndexesDatabaseService
    {
        readonly ZaldeTecDatabaseContext _db;
        private ILogger<IndexesDatabaseService> _logger;

        public IndexesDatabaseService(   ZaldeTecDatabaseContext db,
            ILogger<IndexesDatabaseService> logger
            )
        {
            _db = db;
            _logger = logger;
        }

        public void RebuildIndexByName(string nameIndex)
        {
            string query = "REINDEX INDEX \"" + EscapeIdentifier(nameIndex) + "\"";
            // Timeout is in seconds (3600 = one hour) and stays set on this context instance for
            // its later commands.
            _db.Database.SetCommandTimeout(3600);
            _db.Database.ExecuteSqlRaw(query);
        }

        public async Task RebuildIndexesTableAsync(string nameTable, CancellationToken cToken = default)
        {
            try
            {
                string query = "REINDEX TABLE \"" + EscapeIdentifier(nameTable) + "\"";
                _db.Database.SetCommandTimeout(3600);
                await _db.Database.ExecuteSqlRawAsync(query, cToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{LogInfo}", string.Format("The background processing server sent a cancel signal. Information about the background work: {0}", "RebuildIndexesTable " + nameTable));
                // Rethrowing lets the caller still observe cancellation after it is logged.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"Произошла ошибка при перестроении индексов для таблицы {TableName}", nameTable);
                throw;
            }
        }

        private static string EscapeIdentifier(string name)
        {
            // Doubling each quote keeps the name inside one quoted identifier, e.g. a"b becomes
            // a""b; null returns null.
            return name?.Replace("\"", "\"\"");
        }

    }
}
