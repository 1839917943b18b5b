/*
 * A transformation takes a read-only input query and asynchronously returns a new QueryBuilder.
 */
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Transformations;

public interface ITransformation
{
    Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default);
    string ContextConnectionString { get; }
}
