/*
 * Looks up a single directory by id and maps it to a DirectoryRepositoryModel. Each repository
 * instance builds its own AutoMapper configuration from the nested profile in its constructor.
 * GetByIdAsync then applies that mapper to an untracked entity. A missing row yields NotFound and
 * an exception yields an error result.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.Directory;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Directory
{
    public sealed class DirectoryRepository : IDirectoryRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public DirectoryRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;

            // The mapper is built once per repository instance, so every new instance repeats this
            // configuration step.
            _localMapper = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<DirectoryRepositoryProfile>();
            }).CreateMapper();
        }

        public async Task<OperationResult<DirectoryRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var folder = await _db.Directories.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);
                return folder == null ? OperationResult.NotFound() : OperationResult.Success(_localMapper.Map<DirectoryRepositoryModel>(folder));
            }
            catch (Exception e)
            {

                return OperationResult.Error(e);
            }
        }
        
        /// <summary>
        /// Explicitly maps Id, Locked, DirectoryType and OwnerId from the entity; members not
        /// listed here are left to AutoMapper's name-based conventions.
        /// </summary>
        private sealed class DirectoryRepositoryProfile : Profile
        {
            public DirectoryRepositoryProfile()
            {
                CreateMap<Models.Directory, DirectoryRepositoryModel>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Locked, opt => opt.MapFrom(src => src.Locked))
                    .ForMember(dest => dest.DirectoryType, opt => opt.MapFrom(src => src.DirectoryType))
                    .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.OwnerId));
            }
        }
    }
}
