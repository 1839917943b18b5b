/*
 * Reads the transformation steps stored for one ETL table and maps them to view models in
 * SortOrder order. The entities are loaded untracked because they are only read. Each stored
 * TransformType string is parsed into the DataSetTransformationType enum. Any row that throws
 * while its view model is built is skipped silently, so the result can be shorter than the stored
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.Common;
using ZaldeTec.ViewModels.DataSet;


namespace ZaldeTec.Services.Etl;

public sealed class EtlTransformationsService : IEtlTransformationsService
{
    #region Interfaces
    private ZaldeTecDatabaseContext _dbContext;
        
    public EtlTransformationsService(ZaldeTecDatabaseContext db)
    {
        _dbContext = db;
    }
        
    public async Task<List<DataSetTransformationViewModel>> GetTransformationsAsync(int etlTableId, CancellationToken cToken = default)
    {
        var entityList = await _dbContext.EtlTableTransformations
            .Where(x => x.EtlTableId == etlTableId)
            .OrderBy(x => x.SortOrder)
            .AsNoTracking()
            .ToListAsync(cToken);

        // Sized to the entity count as an upper bound, because failing rows are dropped.
        var vmList = new List<DataSetTransformationViewModel>(entityList.Count);

        foreach (var e in entityList)
        {
            try
            {
                // Enum.Parse is case-sensitive and throws on unknown or null names, so a row whose
                // TransformType matches no enum member is left out, and the remaining rows keep
                // their order.
                vmList.Add(
                    new DataSetTransformationViewModel()
                    {
                        SortOrder = e.SortOrder,
                        HasError = e.HasError,
                        TransformationType = Enum.Parse<SerializationTypes.Enums.DataSetTransformationType>(e.TransformType),
                        TransformationParams = e.TransformationTyped
                    }
                );
            }
            catch (Exception)
            {
                // ignored
            }
        }

        // Empty when the table has no transformations or every row failed to map.
        return vmList;
    }
    #endregion
}
