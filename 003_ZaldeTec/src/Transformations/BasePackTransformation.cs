/*
 * Base class for transformations that apply a whole pack of steps at once; it stores the pack
 * context given at construction and exposes that context's connection string, or null when the
 * context is null.
 */
using ZaldeTec.QueryBuilders;
namespace ZaldeTec.Transformations;

public abstract class BasePackTransformation : ITransformation
{
    protected BasePackTransformation(BasePackTransformationContext context)
    {
        Context = context;
    }

    protected BasePackTransformationContext Context { get; }
    
    public abstract Task<QueryBuilder> ApplyTransformationAsync(
        ReadOnlyQuery inputQuery, CancellationToken cToken = default);
    
    public string? ContextConnectionString => Context?.ConnectionString;
}
