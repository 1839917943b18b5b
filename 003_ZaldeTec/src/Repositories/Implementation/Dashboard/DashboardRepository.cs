/*
 * Reads dashboards from the database context without change tracking and maps them to
 * DashboardRepositoryModel with a private AutoMapper profile. GetByIdAsync and GetAllWhereAsync
 * report their outcome as an OperationResult: success, not found, or an error carrying the caught
 * exception. GetDashboardOrDefaultAsync instead returns null when nothing matches and does not
 * catch exceptions. The profile turns the stored icon bytes into a Base64 string.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed class DashboardRepository : IDashboardRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public DashboardRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            // Each repository instance builds its own mapper from this one profile, so only the
            // Dashboard-to-model map is available through it.
            _localMapper = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<DashboardRepositoryProfile>();
            }).CreateMapper();
        }

        public async Task<OperationResult<DashboardRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken)
        {
            try
            {
                // FirstOrDefaultAsync takes the first match without checking that the id is
                // unique, unlike the SingleOrDefaultAsync lookup further down.
                var dentity = await _db.Dashboards.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);

                return dentity is null
                    ? (OperationResult<DashboardRepositoryModel>)OperationResult.NotFound()
                    : OperationResult.Success(_localMapper.Map<DashboardRepositoryModel>(dentity));
            }
            catch (Exception ex)
            {
                return (OperationResult<DashboardRepositoryModel>)OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<List<DashboardRepositoryModel>>> GetAllWhereAsync(DashboardRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                var entities = await _db.Dashboards
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);

                // An empty result is reported as NotFound rather than as a success with an empty
                // list, so callers see "no dashboards for this filter" as not found.
                return entities.Any()
                    ? OperationResult.Success(_localMapper.Map<List<DashboardRepositoryModel>>(entities))
                    : (OperationResult<List<DashboardRepositoryModel>>)OperationResult.NotFound();
            }
            catch (Exception ex)
            {
                return (OperationResult<List<DashboardRepositoryModel>>)OperationResult.Error(ex);
            }
        }

        public async Task<DashboardRepositoryModel?> GetDashboardOrDefaultAsync(int id, CancellationToken cToken = default)
        {
            // SingleOrDefaultAsync throws if more than one row has this id, and with no try/catch
            // here that exception, or any database failure, reaches the caller.
            var entitie = await _db.Dashboards.AsNoTracking().SingleOrDefaultAsync(d => d.Id == id, cToken);

            return entitie == null ? null : _localMapper.Map<DashboardRepositoryModel>(entitie);
        }

        #region Profiles
        private sealed class DashboardRepositoryProfile : Profile
        {
            public DashboardRepositoryProfile()
            {
                CreateMap<Database.Entities.Dashboard, DashboardRepositoryModel>()
                    .ForMember(dest => dest.Icon, opt => { opt.MapFrom(src => src.Icon != null ? Convert.ToBase64String(src.Icon) : null); });
            }
        }
        #endregion
    }
}
