/*
 * Describes which Visualization rows to keep by turning its Id property filter into predicate
 * expressions, which GetAllWhereAsync applies through ApplyFilter.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class VisualizationRepositoryFilter : IQueryFilter<Visualization>
{
    public PropertyFilter<int> Id { get; set; }

    public IEnumerable<Expression<Func<Visualization, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(Id, x => x.Id);
        });
    }
}
