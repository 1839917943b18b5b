using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <summary>
/// Filter used in the UserExplorationsRepository for querying user explorations.
/// </summary>
public sealed record UserExplorationsRepositoryFilter : IQueryFilter<UserExploration>
{

    /// <summary>
    /// Filter for the DashboardItemId property.
    /// </summary>
    public PropertyFilter<int> DashboardItemId { get; set; }

    /// <summary>
    /// Filter for the OwnerId property.
    /// </summary>
    public PropertyFilter<string> OwnerId { get; set; }


    /// <summary>
    /// Retrieves a collection of expressions that represent the filters for querying UserExploration entities.
    /// </summary>
    /// <returns>An IEnumerable of expressions that represent the filters for querying UserExploration entities.</returns>
    public IEnumerable<Expression<Func<UserExploration, bool>>> GetFilters()
    {
        // Each binding pairs a property filter with the UserExploration property it tests;
        // ApplyFilter in the repository turns the returned expressions into the query's
        // conditions.
        return this.Bind(bindings =>
        {
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
            bindings.Add(OwnerId, x => x.OwnerId);
        });
    }
}
