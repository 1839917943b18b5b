/*
 * Temporarily turns a DbContext's automatic change detection on or off for the length of a using
 * block and puts the earlier setting back on Dispose.
 */
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Infrastructure.Helpers
{
    public class AutoDetectChangesContext : IDisposable
    {
        private readonly DbContext _dbContext;
        private readonly bool _oldValue;

        public AutoDetectChangesContext(DbContext dbContext, bool newValue)
        {
            _dbContext = dbContext;
            // The current setting is read before it is overwritten, so Dispose restores the
            // caller's value and not a fixed default.
            _oldValue = _dbContext.ChangeTracker.AutoDetectChangesEnabled;
            _dbContext.ChangeTracker.AutoDetectChangesEnabled = newValue;
        }

        public void Dispose()
        {
            _dbContext.ChangeTracker.AutoDetectChangesEnabled = _oldValue;
        }
    }
}
