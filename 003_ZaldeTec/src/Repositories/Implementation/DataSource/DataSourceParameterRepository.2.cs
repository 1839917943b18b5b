/*
 * Reads data source parameters that match a filter and returns them as repository models holding
 * only Id and Value. DataSourceParameterRepositoryFilter pairs each PropertyFilter with the entity
 * property it tests. GetAllWhereAsync applies that filter to an untracked query and then projects
 * the rows. Results, empty sets and exceptions all come back through OperationResult rather than
 * being thrown.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.DataSource
{
    public sealed record DataSourceParameterRepositoryFilter : IQueryFilter<Models.DataSourceParameter>
    {
        public PropertyFilter<int> DataSourceId { get; set; }

        public PropertyFilter<string> Name { get; set; }

        public IEnumerable<System.Linq.Expressions.Expression<System.Func<Models.DataSourceParameter, bool>>> GetFilters()
            => this.Bind(bindings =>
            {
                // Each binding pairs a filter value with the entity property it is compared
                // against, so a new filterable property needs both a PropertyFilter and a line
                // here.
                bindings.Add(DataSourceId, x => x.DataSourceId);
                bindings.Add(Name, x => x.Name);

            });
    }

    public sealed class DataSourceParameterRepository : IDataSourceParameterRepository
    {
        private readonly ZaldeTecDatabaseContext _db;

        public DataSourceParameterRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        public async Task<OperationResult<List<DataSourceParameterRepositoryModel>>> GetAllWhereAsync(DataSourceParameterRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                var parameters = await _db.DataSourceParameters
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);

                // ToListAsync yields a list and never null, so this only catches the empty case:
                // zero matching rows give NotFound rather than an empty success.
                if (parameters is { Count: 0 })
                {
                    return OperationResult.NotFound();
                }

                // Only Id and Value are copied; DataSourceId and Name are used for filtering and
                // are not carried into the model.
                var list = parameters.Select(s => new DataSourceParameterRepositoryModel() { Id = s.Id, Value = s.Value }).ToList();

                return OperationResult.Success(list);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }
    }
}
