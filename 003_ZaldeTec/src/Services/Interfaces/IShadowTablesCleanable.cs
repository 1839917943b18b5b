/*
 * Lets an implementer delete shadow tables that are no longer used, asynchronously.
 */
using ZaldeTec.Services.Helpers;

namespace ZaldeTec.Services.Interfaces;

public interface IShadowTablesCleanable
{
    Task DeleteUnusedShadowTablesAsync(CancellationToken cToken = default);
}
