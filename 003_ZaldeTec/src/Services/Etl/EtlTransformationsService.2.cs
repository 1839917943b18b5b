/*
 * Reads a dataset's stored transformations, ordered by SortOrder and untracked, and maps them to
 * view models, parsing the stored type name into the enum.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.ETL;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl {
  public sealed class EtlTransformationsService : IEtlTransformationsService {
    private readonly ZaldeTecDatabaseContext db;

    public EtlTransformationsService(ZaldeTecDatabaseContext db) {
      this.db = db;
    }

    /// <summary>
    /// Returns an empty list when the table has none; entries that fail to map are dropped, so the
    /// result can be shorter than the query and SortOrder values can have gaps.
    /// </summary>
    public async Task<List<DataSetTransformationViewModel>> GetTransformationsAsync(int etlTableId, CancellationToken cToken = default) {
      var transformationsUnsorted = await db.EtlTableTransformations.Where(x => x.EtlTableId == etlTableId)
        .OrderBy(x => x.SortOrder)
        .AsNoTracking()
        .ToListAsync(cToken);

      var transformations = new List<DataSetTransformationViewModel>(transformationsUnsorted.Count);
      foreach (EtlTableTransformation t in transformationsUnsorted) {
        try {
          transformations.Add(new DataSetTransformationViewModel {
            SortOrder = t.SortOrder,
            HasError = t.HasError,
            TransformationType = Enum.Parse<Models.Enums.DataSetTransformationType>(t.TransformType),
            TransformationParams = t.TransformationTyped
          });
        } catch (Exception) {
          // Don't do anything with this transformation. Can happen if a transformation type was removed in newer version of software.
        }
      }
      return transformations;
    }
  }
}
