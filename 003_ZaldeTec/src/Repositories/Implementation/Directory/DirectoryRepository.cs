/*
 * Loads one directory by id from the EF Core context and returns it as a DirectoryRepositoryModel
 * wrapped in an OperationResult. A private AutoMapper profile defines the entity-to-model mapping,
 * and each call opens a trace scope named after the class and method. A missing row becomes
 * NotFound, and any exception becomes an Error result rather than being thrown.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Directory
{
    public sealed class DirectoryRepository : IDirectoryRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;


        public DirectoryRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _db = db;
            _traceLogger = traceLogger;

            // Each repository instance builds its own mapper configuration that holds only the
            // nested profile, so no other maps are registered on it.
            var cfg = new MapperConfiguration(conf =>
            {
                conf.AddProfile<DirectoryRepositoryProfile>();
            });

            _localMapper = cfg.CreateMapper();
        }


        public async Task<OperationResult<DirectoryRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            // The using declaration disposes the scope when the method returns, on every path
            // including the catch.
            using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(DirectoryRepository) + "." + nameof(GetByIdAsync));
            try
            {
                // With AsNoTracking the entity is never attached to the context; here it only
                // serves as the source for mapping.
                var resp = await _db.Directories.AsNoTracking()
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);

                return resp == null
                    ? OperationResult.NotFound<DirectoryRepositoryModel>()
                    : OperationResult.Success(_localMapper.Map<DirectoryRepositoryModel>(resp));
            }
            catch (Exception e)
            {
                return OperationResult<DirectoryRepositoryModel>.Error(e);
            }
        }

        private sealed class DirectoryRepositoryProfile : Profile
        {
            public DirectoryRepositoryProfile()
            {
                // These four members are mapped explicitly; any other destination member falls
                // back to AutoMapper's default name matching.
                CreateMap<Database.Entities.Directory, DirectoryRepositoryModel>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Locked, opt => opt.MapFrom(src => src.Locked))
                    .ForMember(dest => dest.DirectoryType, opt => opt.MapFrom(src => src.DirectoryType))
                    .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.OwnerId))
                    ;
            }
        }


    }


}
