/*
 * Declares one asynchronous, cancellable cleanup that deletes unused section access tables.
 */
namespace ZaldeTec.Services.Interfaces;

public interface ISectionAccessTablesCleanable
{
	public Task DeleteUnusedSectionAccessTablesAsync(CancellationToken cToken = default);
}
