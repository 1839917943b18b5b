/*
 * Reads and adds data transfer job records with their transfer logs. It maps between entities and
 * repository models through a per-instance AutoMapper configuration with two-way maps for jobs and
 * logs. No method catches exceptions, so failures reach the caller, and a query with no matches
 * returns an empty list.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.DataSet
{
    public sealed class DataTransferJobInfoRepository : IDataTransferJobInfoRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public DataTransferJobInfoRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;

            MapperConfiguration mapperConfiguration = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<DataTransferJobInfoRepositoryModel, DataTransferJobInfo>().ReverseMap();
                cfg.CreateMap<DataTransferLogRepositoryModel, DataTransferLog>().ReverseMap();
            });
            _localMapper = mapperConfiguration.CreateMapper();
        }

        public async Task<List<DataTransferJobInfoRepositoryModel>> GetAllWhereAsync(DataTransferJobInfoRepositoryFilter filter, CancellationToken cToken = default)
        {
            // Include loads each job's logs so the mapped models carry them. The full entities are
            // loaded and then mapped in memory rather than projected in the query.
            List<DataTransferJobInfo> entities = await _db.DataTransferJobInfos
                .Include(j => j.DataTransferLogs)
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            return _localMapper.Map<List<DataTransferJobInfoRepositoryModel>>(entities);
        }

        public async Task<DataTransferJobInfoRepositoryModel> CreateAsync(DataTransferJobInfoRepositoryModel entity,
            CancellationToken cToken = default)
        {
            DataTransferJobInfo createdEntity = _localMapper.Map<DataTransferJobInfo>(entity);

            // Resetting Id to 0 discards any id the caller supplied, so EF Core treats the key as
            // unset and inserts a new row instead of targeting an existing one.
            createdEntity.Id = 0;
            _db.Add(createdEntity);

            await _db.SaveChangesAsync(cToken);
            // The model is mapped from the entity after the save, so it reflects the stored entity
            // as it stands after SaveChangesAsync.
            return _localMapper.Map<DataTransferJobInfoRepositoryModel>(createdEntity);
        }
    }
}
