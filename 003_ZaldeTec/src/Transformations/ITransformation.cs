/*
 * Declares a transformation that turns a read-only input query into a query builder and exposes
 * its context connection string.
 */
using ZaldeTec.QueryBuilders;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Transformations;

public interface ITransformation
{
    public string ContextConnectionString { get; }

    /// <summary>
    ///     Возвращает запрос с примененной трансформацией
    /// </summary>
    Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default);
}
