/*
 * Reads and stores records of data transfer jobs together with their logs. Entities and repository
 * models are converted through a private AutoMapper instance whose maps run in both directions.
 * GetAllWhereAsync loads the jobs untracked with their DataTransferLogs, filters them and maps the
 * list. CreateAsync maps a model to an entity, saves it and maps the saved entity back. Database
 * failures are not caught here and reach the caller.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;

namespace ZaldeTec.Repositories.Implementation.DataSet;

/// <summary>
/// Репозиторий для приёма/отправки информации о работах по передаче данных
/// </summary>
/// <param name="db">Контекст БД</param>
public sealed class DataTransferJobInfoRepository(ZaldeTecDatabaseContext db)
    : IDataTransferJobInfoRepository
{
    private readonly IMapper _localMapper = new MapperConfiguration(
        cfg =>
        {
            cfg.CreateMap<DataTransferJobInfoRepositoryModel, DataTransferJobInfo>().ReverseMap();
            cfg.CreateMap<DataTransferLogRepositoryModel, DataTransferLog>().ReverseMap();
        }).CreateMapper();

    public async Task<List<DataTransferJobInfoRepositoryModel>> GetAllWhereAsync(
        DataTransferJobInfoRepositoryFilter filter, CancellationToken cToken = default)
    {
        var dataTransferJobInfos = await db.DataTransferJobInfos
            .Include(j => j.DataTransferLogs) // Include DataTransferLogs
            .AsNoTracking()
            .ApplyFilter(filter)
            .ToListAsync(cancellationToken: cToken);

        return _localMapper.Map<List<DataTransferJobInfoRepositoryModel>>(dataTransferJobInfos);
    }

    public async Task<DataTransferJobInfoRepositoryModel> CreateAsync(DataTransferJobInfoRepositoryModel entity,
        CancellationToken cToken = default)
    {
        var createdEntity = _localMapper.Map<DataTransferJobInfo>(entity);
        // Zeroing the Id lets the database generate the key, so any Id supplied in the incoming
        // model is ignored.
        createdEntity.Id = 0; // Set Id to 0 for auto-generation

        db.Add(createdEntity);
        await db.SaveChangesAsync(cToken);

        // Mapping happens after SaveChangesAsync, so the returned model carries the generated Id.
        return _localMapper.Map<DataTransferJobInfoRepositoryModel>(createdEntity);
    }
}
