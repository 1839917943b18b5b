/*
 * Defines optional criteria on DashboardItemField rows and turns them into LINQ predicate
 * expressions. GetFilters pairs each filter property with the entity member it tests and passes
 * those pairs to the Bind extension, which builds the expression sequence.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed record DashboardItemFieldRepositoryFilter : IQueryFilter<DashboardItemField>  // this is a record
    {
        public PropertyFilter<int> DashboardItemId { get; set; }

        public PropertyFilter<bool> IsSystem { get; set; }

        public PropertyFilter<int> DashboardItemFieldId { get; set; }

        public StringFilter FlatDataKey { get; set; }

        public IEnumerable<Expression<Func<DashboardItemField, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(IsSystem, x => x.IsSystem);
                bindings.Add(DashboardItemId, x => x.DashboardItemId);
                // DashboardItemFieldId is compared with the entity's primary key Id, since the
                // entity has no member of that name.
                bindings.Add(DashboardItemFieldId, x => x.Id);
                bindings.Add(FlatDataKey, x => x.FlatDataKey);
            });
        }
    }
}
