/*
 * Sets a DbContext's automatic change detection to a given value and restores the earlier setting
 * on Dispose, so a using block scopes the change to the code it wraps.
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
            _oldValue = _dbContext.ChangeTracker.AutoDetectChangesEnabled;
            _dbContext.ChangeTracker.AutoDetectChangesEnabled = newValue;
        }

        public void Dispose()
        {
            _dbContext.ChangeTracker.AutoDetectChangesEnabled = _oldValue;
        }
    }
}
