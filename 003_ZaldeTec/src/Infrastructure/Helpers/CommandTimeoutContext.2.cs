/*
 * Sets a DbContext's command timeout for a using block and, on Dispose, restores the earlier
 * value, which may be null.
 */
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Infrastructure.Helpers
{
    public class CommandTimeoutContext : IDisposable
    {
        private readonly DbContext _dbContext;
        private readonly int? _oldTimeout;

        public CommandTimeoutContext(DbContext dbContext, int newTimeout)
        {
            _dbContext = dbContext;
            _oldTimeout = _dbContext.Database.GetCommandTimeout();
            _dbContext.Database.SetCommandTimeout(newTimeout);
        }

        public void Dispose()
        {
            _dbContext.Database.SetCommandTimeout(_oldTimeout);
        }
    }
}
