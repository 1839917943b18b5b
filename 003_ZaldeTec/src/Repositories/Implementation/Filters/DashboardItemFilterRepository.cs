/*
 * Reads and creates dashboard-item filter rows and wraps every outcome in an OperationResult
 * instead of letting exceptions escape. A per-instance AutoMapper built from a nested profile
 * converts between DashboardItemFilter entities and repository models. Queries load the related
 * Filter, run untracked, apply the filter record's bindings and sort by Id. An empty result comes
 * back as NotFound, not as an empty success list.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Filters
{
    public sealed class DashboardItemFilterRepository : 
        IDashboardItemFilterRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public DashboardItemFilterRepository(
            ZaldeTecDatabaseContext db)
        {
            _db = db;

            var config = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<DashboardItemFilterRepositoryProfile>();
            });

            _localMapper = config.CreateMapper();
        }

        /// <summary>
        /// Callers must check the result status: zero matching rows yield NotFound, and any
        /// exception, including cancellation through cToken, yields Error carrying that exception.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemFilterRepositoryModel>>> GetAllWhereAsync(
            DashboardItemFilterRepositoryFilter filter, 
            CancellationToken cToken = default)
        {
            try
            {
                // Include loads each row's Filter navigation together with the row. OrderBy(Id)
                // gives a stable order, so rows with Ids 7, 3 and 5 come back as 3, 5, 7.
                var data = await _db.DashboardItemFilters
                    .Include(i => i.Filter)
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .OrderBy(x => x.Id)
                    .ToListAsync(cToken);

                // ToListAsync returns a list rather than null, so in practice the Count check
                // decides, and no match is reported as NotFound.
                if (data == default || data.Count == 0)
                    return OperationResult.NotFound();

                return OperationResult.Success(_localMapper.Map<List<DashboardItemFilterRepositoryModel>>(data));
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<DashboardItemFilterRepositoryModel>> CreateAsync(
            DashboardItemFilterRepositoryModel entity, 
            CancellationToken cToken = default)
        {
            try
            {
                // The context-level Add infers the DashboardItemFilter set from the entity's type.
                // After SaveChangesAsync the same instance is mapped back, so EF-written values
                // such as a generated key appear in the result.
                var createEntity = _localMapper.Map<DashboardItemFilter>(entity);
                _db.Add(createEntity);

                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success(_localMapper.Map<DashboardItemFilterRepositoryModel>(createEntity));
            }
            catch (Exception e)
            {
                // A failed save, such as a constraint violation, is returned as Error rather than
                // thrown, and the unsaved entity remains tracked as Added in this context.
                return OperationResult.Error(e);
            }
        }

        private sealed class DashboardItemFilterRepositoryProfile : 
            Profile
        {
            public DashboardItemFilterRepositoryProfile()
            {
                // FilterId is mapped explicitly from the member of the same name, and ReverseMap
                // supplies the entity-to-model direction that both methods use for their results.
                CreateMap<DashboardItemFilterRepositoryModel, DashboardItemFilter>()
                    .ForMember(dest => dest.FilterId, opt => opt.MapFrom(src => src.FilterId))
                    .ReverseMap();
            }
        }
    }

    public sealed record DashboardItemFilterRepositoryFilter : 
        IQueryFilter<DashboardItemFilter>
    {
        public PropertyFilter<int> DashboardItemId { get; set; } = default!;

        public PropertyFilter<int> DataSetFieldId { get; set; } = default!;

        /// <summary>
        /// DashboardItemId matches a column on the row itself. DataSetFieldId goes through the
        /// Filter navigation, which EF turns into a join.
        /// </summary>
        public IEnumerable<System.Linq.Expressions.Expression<System.Func<DashboardItemFilter, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(DashboardItemId, x => x.DashboardItemId);
                bindings.Add(DataSetFieldId, x => x.Filter.DataSetFieldId);
            });
        }
    }
}
