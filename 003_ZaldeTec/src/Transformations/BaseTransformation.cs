/*
 * Base class for single-step transformations; it holds the context given at construction, exposes
 * its connection string, and derives a subquery alias from a transformation's type and sort order.
 */
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
namespace ZaldeTec.Transformations;

public abstract class BaseTransformation : ITransformation
{
    protected BaseTransformation(BaseTransformationContext context)
    {
        Context = context;
    }

    protected BaseTransformationContext Context { get; }
    
    public abstract Task<QueryBuilder> ApplyTransformationAsync(
        ReadOnlyQuery inputQuery, CancellationToken cToken = default);
    
    public string? ContextConnectionString => Context?.ConnectionString;

    /// <summary>
    /// Joins the type name and the sort order, so type filter with SortOrder 3 gives
    /// "filterTransformation3".
    /// </summary>
    public string GetTransformInnerQueryAlias(DataSetTransformationViewModel transformation)
    {
        return $"{transformation.TransformationType.ToString()}Transformation{transformation.SortOrder.ToString()}";
    }
}
