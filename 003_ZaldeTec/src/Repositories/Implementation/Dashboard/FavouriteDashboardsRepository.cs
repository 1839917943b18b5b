/*
 * Lists favourite dashboard entries that match a filter. It reads them without change tracking and
 * maps them to FavouriteDashboardsRepositoryModel with a locally built AutoMapper profile. Each
 * call opens a trace scope named after the method. Any exception is returned as an OperationResult
 * error instead of being thrown.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed class FavouriteDashboardsRepository : IFavouriteDashboardsRepository
    {
        #region Fields
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
        #endregion

        #region Constructors
        /// <summary>
        /// The trace logger is injected, while the mapper is built here from the private profile,
        /// so each instance owns its own mapper.
        /// </summary>
        public FavouriteDashboardsRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _db = db;
            _traceLogger = traceLogger;
            _localMapper = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<FavouriteDashboardsRepositoryProfile>();
            }).CreateMapper();
        }
        #endregion
        public async Task<OperationResult<List<FavouriteDashboardsRepositoryModel>>> GetAllWhereAsync(FavouriteDashboardsRepositoryFilter filter, CancellationToken cToken = default)
        {
            // The using declaration disposes the scope when the method exits, so it closes on both
            // the success and the error return.
            using var tScope = _traceLogger.DeriveTraceEventsLogScope("FavouriteDashboardsRepository.GetAllWhereAsync");
            try
            {
                var entities = await _db.FavouriteDashboards
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);

                // Unlike DashboardRepository.GetAllWhereAsync, an empty result is still a success
                // that carries an empty list.
                return OperationResult.Success(_localMapper.Map<List<FavouriteDashboardsRepositoryModel>>(entities));
            }
            catch (Exception ex)
            {
                return (OperationResult<List<FavouriteDashboardsRepositoryModel>>)OperationResult.Error(ex);
            }
        }

        #region Profiles
        private sealed class FavouriteDashboardsRepositoryProfile : Profile
        {
            public FavouriteDashboardsRepositoryProfile()
            {
                // ReverseMap registers both directions between model and entity, matched by member
                // names.
                CreateMap<FavouriteDashboardsRepositoryModel, Database.Entities.FavouriteDashboard>().ReverseMap();
            }
        }
        #endregion
    }
}
