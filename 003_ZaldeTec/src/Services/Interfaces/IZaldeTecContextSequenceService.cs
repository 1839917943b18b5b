/*
 * Gets the next value of a database context sequence, chosen by enum, asynchronously.
 */
using static ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext;

namespace ZaldeTec.Services.Interfaces;

public interface IZaldeTecContextSequenceService
{
    Task<int> GetNexSequenceValueAsync(ContextSequences sequence, CancellationToken cToken = default);
}
