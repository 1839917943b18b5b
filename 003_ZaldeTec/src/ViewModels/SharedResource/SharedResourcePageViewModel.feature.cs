using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.SharedResource
{
    public sealed record SharedResourcePageRequest(int? PageNumber, int? PageSize, string? SearchText, SharedResourceOrdering[] Sort, SharedResourceFilter? Filters) : IFullRequest<SharedResourceViewModel, SharedResourceFilter, SharedResourceOrdering>
    {
        /// <summary>
        /// Gets the page number (starting from 1). A null value means we return all results.
        /// </summary>
        public int? PageNumber { get; init; } = PageNumber;

        /// <summary>
        /// Gets the maximum number of results that need to be returned.
        /// </summary>
        public int? PageSize { get; init; } = PageSize;

        /// <summary>
        /// Gets the search text.
        /// </summary>
        public string? SearchText { get; init; } = SearchText;

        /// <summary>
        /// Gets the sort to apply to the results.
        /// </summary>
        public SharedResourceOrdering[] Sort { get; init; } = Sort;

        /// <summary>
        /// Gets the filters.
        /// </summary>
        public SharedResourceFilter? Filters { get; init; } = Filters;

        /// <summary>
        /// Gets the properties to check against when performing search over a collection.
        /// </summary>
        public IEnumerable<Expression<Func<SharedResourceViewModel, string>>> GetSearchProperties()
        {
            // Search matches only on the name; description and path are never searched.
            return this.Props(
                x => x.Name
            );
        }
    }

    public record SharedResourceOrdering : IQueryOrdering<SharedResourceViewModel>
    {
        public SortDirection Name { get; set; }

        public SortDirection Description { get; set; }

        public SortDirection IsAuthNeeded { get; set; }

        public SortDirection DateLimit { get; set; }

        public SortDirection IsEnabled { get; set; }

        public SortDirection EntityPath { get; set; }

        public SortDirection DateCreated { get; set; }

        /// <summary>
        /// Entity path sorts on application, dashboard and item names joined with "§", so rows
        /// order by application first, then dashboard, then item, e.g. "Sales§Q1§Chart".
        /// </summary>
        public IEnumerable<PropertySort<SharedResourceViewModel>> GetOrdering()
            => this.Bind(bindings =>
            {
                // Blank or whitespace-only names become null so they sort together, and trimming
                // keeps leading spaces from changing the order.
                bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim());
                // Descriptions are normalised the same way as names, so empty and whitespace-only
                // descriptions sort as one group.
                bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim());
                bindings.Add(DateLimit, x => x.DateLimit);
                bindings.Add(IsEnabled, x => x.IsEnabled);
                bindings.Add(IsAuthNeeded, x => x.IsAuthNeeded);

                // CUSTOM sort for entity path agregation
                bindings.Add(EntityPath, x => x.ApplicationName + "§" + x.DashboardName + "§" + x.DashboardItemName);

                bindings.Add(DateCreated, x => x.DateCreated);
            });
    }
}
