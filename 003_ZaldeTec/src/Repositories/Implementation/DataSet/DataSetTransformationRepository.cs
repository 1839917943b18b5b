/*
 * Reads data set transformations from the database and returns them as repository models wrapped
 * in an OperationResult. GetAllWhereAsync applies the caller's filter to an untracked query and
 * maps the rows with a private AutoMapper instance built once per repository. Any exception is
 * returned as an error result instead of being thrown.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;

namespace ZaldeTec.Repositories.Implementation.DataSet;

/// <summary>
/// Репозиторий для манипуляции трансформациямаи данных
/// </summary>
/// <param name="db">Контекст БД</param>
public sealed class DataSetTransformationRepository(ZaldeTecDatabaseContext db)
    : IDataSetTransformationRepository
{
    public async Task<OperationResult<List<DataSetTransformationRepositoryModel>>> GetAllWhereAsync(
        DataSetTransformationRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            var dts = await db.DataSetTransformations
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cancellationToken: cToken);

            // An empty list yields NotFound, not Success with zero items, so callers must read
            // that result as "no match" rather than as a failure.
            return dts is { Count: 0 }
                ? OperationResult.NotFound()
                : OperationResult.Success(_localMapper.Map<List<DataSetTransformationRepositoryModel>>(dts));
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    private readonly IMapper
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<DataSetTransformation, DataSetTransformationRepositoryModel>();
            cfg.CreateMap<TransformParameters, TransformParameters>();
        }).CreateMapper();
}
