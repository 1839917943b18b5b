/*
 * Defines query criteria for shared resources. Each optional property holds a filter for one field
 * of SharedResourceViewModel, and GetFilters turns them into predicate expressions over that view
 * model. The link between a filter and its field is made inside the Bind callback, so a new
 * criterion needs both a property and a bindings.Add line. EntityPath is the one criterion without
 * its own field: it targets a path built from four location names.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.SharedResource;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.SharedResource;

public sealed record SharedResourceFilter : IQueryFilter<SharedResourceViewModel>
{
    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public PropertyFilter<bool>? IsAuthNeeded { get; set; }

    public StringFilter? DirectoryName { get; set; }

    public StringFilter? ApplicationName { get; set; }

    public StringFilter? DashboardName { get; set; }

    public StringFilter? DashboardItemName { get; set; }

    public NullableDateFilter? DateLimit { get; set; }

    public NullableDateFilter? DateCreated { get; set; }

    public PropertyFilter<bool>? IsEnabled { get; set; }

    public StringFilter? EntityPath { get; set; }

    public IEnumerable<Expression<Func<SharedResourceViewModel, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            bindings.Add(Name, x => x.Name);
            bindings.Add(Description, x => x.Description);
            bindings.Add(IsAuthNeeded, x => x.IsAuthNeeded);
            bindings.Add(DateLimit, x => x.DateLimit);
            bindings.Add(IsEnabled, x => x.IsEnabled);
            bindings.Add(DirectoryName, x => x.DirectoryName);
            bindings.Add(ApplicationName, x => x.ApplicationName);
            bindings.Add(DashboardName, x => x.DashboardName);
            bindings.Add(DashboardItemName, x => x.DashboardItemName);
            bindings.Add(DateCreated, x => x.DateCreated);
            // Joining with § gives one string per resource, so a single text filter can match
            // across levels; names "A", "B", "C", "D" give "A§B§C§D".
            bindings.Add(EntityPath, x =>
                x.DirectoryName + "§" +
                x.ApplicationName + "§" +
                x.DashboardName + "§" +
                x.DashboardItemName);
        });
}
