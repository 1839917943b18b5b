/*
 * Reads, creates, deletes and updates the conditional display settings of dashboard items through
 * the EF Core context. It converts between the stored entity and the repository model with its own
 * AutoMapper configuration, built in the constructor. Each method catches any exception and
 * returns it as OperationResult.Error instead of throwing. Reads and lookups that find nothing
 * return NotFound. Reads are projected to the model in the query without tracking, while each
 * write saves at once.
 */
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{

    public sealed class ConditionalDisplayRepository : IConditionalDisplayRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// The configuration is kept as well as the mapper because ProjectTo in GetAllWhereAsync
        /// takes a configuration, not an IMapper.
        /// </summary>
        private readonly MapperConfiguration _mapperConfiguration;
        private readonly IMapper _localMapper;

        public ConditionalDisplayRepository(ZaldeTecDatabaseContext db)
            {
            _mapperConfiguration = new MapperConfiguration(mc =>
            {
                // SourceFieldId is mapped explicitly in both directions; every other member relies
                // on AutoMapper matching members by name.
                mc.CreateMap<Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay, DashboardItemConditionalDisplayRepositoryModel>()
                    .ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId));
                mc.CreateMap<DashboardItemConditionalDisplayRepositoryModel, Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay>()
                    .ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId));
            });
            _localMapper = _mapperConfiguration.CreateMapper();
            _db = db;
        }

        public async Task<OperationResult<List<DashboardItemConditionalDisplayRepositoryModel>>> GetAllWhereAsync(
            ConditionalDisplayRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // ProjectTo turns the mapping into the query's select, so the model is built by
                // the database query instead of mapping loaded entities afterwards.
                List<DashboardItemConditionalDisplayRepositoryModel> result = await _db.DashboardItemConditionalDisplays
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ProjectTo<DashboardItemConditionalDisplayRepositoryModel>(_mapperConfiguration)
                    .ToListAsync(cToken);

                // An empty result is reported as NotFound rather than as Success with an empty
                // list, so callers must treat NotFound as "no matches".
                return result.Count == 0
                    ? OperationResult.NotFound()
                    : OperationResult.Success(result);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<DashboardItemConditionalDisplayRepositoryModel>> CreateAsync(
            DashboardItemConditionalDisplayRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // The incoming model is mapped to a new, untracked entity; AddAsync then marks it
                // Added so the save inserts it.
                Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay
                    newEntity = _localMapper.Map<Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay>(entity);

                await _db.DashboardItemConditionalDisplays.AddAsync(newEntity, cToken);

                await _db.SaveChangesAsync(cToken);
                // Mapping back after the save lets the returned model carry values EF Core writes
                // onto the entity during the save, such as a database-generated key.
                return OperationResult.Success(_localMapper.Map<DashboardItemConditionalDisplayRepositoryModel>(newEntity));
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // The entity is loaded with tracking so that Remove marks it Deleted; an unknown
                // id returns NotFound before any change is made.
                Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay? conditionalDisplay =
                    await _db.DashboardItemConditionalDisplays.FirstOrDefaultAsync(f => f.Id == id, cToken);

                if (conditionalDisplay == null)
                {
                    return OperationResult.NotFound();
                }

                _db.DashboardItemConditionalDisplays.Remove(conditionalDisplay);
                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success();
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<DashboardItemConditionalDisplayRepositoryModel>> UpdateAsync(int id, DashboardItemConditionalDisplayRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // This is a tracked load, so the assignment below is detected by change tracking
                // and written by SaveChangesAsync without calling Update.
                Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay?
                    dbEntity = await _db.DashboardItemConditionalDisplays.FirstOrDefaultAsync(f => f.Id == id, cToken);

                if (dbEntity == null)
                {
                    return OperationResult.NotFound();
                }

                // Only SourceFieldId is copied; every other value in the model, including its Id,
                // is ignored, and the id parameter alone selects the row.
                dbEntity.SourceFieldId = entity.SourceFieldId;

                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(_localMapper.Map<DashboardItemConditionalDisplayRepositoryModel>(dbEntity));
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }
    }
}
