/*
 * Temporarily changes the EF Core command timeout of a DbContext and puts back the previous value,
 * which may be null, on Dispose; this is meant to wrap a block in a using statement.
 */
using System;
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
