/*
 * Checks existence by name, either one name or a HashSet of names, with the batch result mapping
 * names to booleans. Neither method gives its cancellation token a default.
 */
namespace ZaldeTec.Repositories.Interfaces;

public interface IFieldResolverRepository
{
    Task<bool> ExistsByNameAsync(
        string name,
        CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, bool>> ExistsByNamesAsync(
        HashSet<string> names,
        CancellationToken cToken);
}
