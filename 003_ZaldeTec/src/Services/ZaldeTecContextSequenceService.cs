using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Provides next values of the ZaldeTec database context sequences
    /// </summary>
    public sealed class ZaldeTecContextSequenceService : IZaldeTecContextSequenceService
    {
        private readonly ZaldeTecDatabaseContext _db;

        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="context"></param>
        public ZaldeTecContextSequenceService(ZaldeTecDatabaseContext context)
        {
            _db = context;
        }

        /// <inheritdoc />
        public Task<int> GetNexSequenceValueAsync(ZaldeTecDatabaseContext.ContextSequences sequence, CancellationToken cToken = default)
        {
            // The call goes straight to the context with no caching, so every call reads the next
            // value from the database.
            return _db.GetNexSequenceValueAsync(sequence, cToken);
        }
    }
}
