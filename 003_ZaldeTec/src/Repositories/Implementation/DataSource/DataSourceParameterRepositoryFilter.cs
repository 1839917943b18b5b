/*
 * Describes which DataSourceParameter rows a query should keep. It pairs each filter property with
 * the entity member it applies to and hands the resulting predicate expressions to the code that
 * builds the query.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.DataSource;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.DataSource
{
    public sealed record DataSourceParameterRepositoryFilter : IQueryFilter<DataSourceParameter>
    {
        public PropertyFilter<int> DataSourceId { get; set; }
        public PropertyFilter<string> Name { get; set; }

        public IEnumerable<System.Linq.Expressions.Expression<Func<DataSourceParameter, bool>>> GetFilters()
        {
            // The Bind extension turns each registered pair into a predicate over
            // DataSourceParameter; what an unset filter contributes is decided by Bind and
            // PropertyFilter.
            return this.Bind<DataSourceParameter>(bindings =>
            {
                bindings.Add(DataSourceId, x => x.DataSourceId);
                bindings.Add(Name, x => x.Name);

            });
        }
    }

}
