/*
 * Abstract base for transformations that act on a whole pack of entries: it keeps the pack context
 * and exposes that context's connection string.
 */
namespace ZaldeTec.Transformations;

using ZaldeTec.Infrastructure.Helpers;

public abstract class BasePackTransformation : ITransformation
{
    protected BasePackTransformation(BasePackTransformationContext context)
    {
        Context = context;
    }

    protected BasePackTransformationContext? Context { get; }
    public string? ContextConnectionString => Context?.ConnectionString;

    public abstract Task<QueryBuilder?> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default);
}
