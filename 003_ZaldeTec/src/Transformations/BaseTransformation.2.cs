/*
 * Abstract base for single transformation steps that keeps their context and names the subquery
 * each step wraps its input in.
 */
namespace ZaldeTec.Transformations;

using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

public abstract class BaseTransformation : ITransformation
{
    protected BaseTransformation(BaseTransformationContext context)
    {
        Context = context;
    }

    protected BaseTransformationContext? Context { get; }
    public string? ContextConnectionString => Context?.ConnectionString;

    public abstract Task<QueryBuilder?> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default);

    /// <summary>
    /// The alias joins the step's type and sort order; a filter step with SortOrder 3 gives
    /// "filterTransformation3".
    /// </summary>
    public string GetTransformInnerQueryAlias(DataSetTransformationViewModel transformation) =>
        $"{transformation.TransformationType}Transformation{transformation.SortOrder}";

}
