using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Database.Entities;
using Microsoft.Extensions.Configuration;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers;

public static class DataSetsConditionsHelper
{
    /// <summary>
    /// Kept as an expression so EF Core can translate it, with Contains becoming an SQL IN over the
    /// given ids. Sub-dataset roots, which hold no data of their own, never qualify.
    /// </summary>
    public static Expression<Func<DataSet, bool>> IsDatasetForReplaced(IEnumerable<int> existingDataSetsInModel)
    {
        return dataSet => !existingDataSetsInModel.Contains(dataSet.Id) && dataSet.Type != EtlTableType.SubDatasetsRoot;
    }

    /// <summary>
    /// Net effect: any non-direct dataset, or any direct dataset whose source category is DWH,
    /// whatever its access type.
    /// </summary>
    public static readonly Expression<Func<DataSet, bool>> IsDataSetFromDwhExpression =
         dataSet => !dataSet.IsDirect ||
                        (dataSet.DataSource.Category == DataSourceCategory.DWH && dataSet.DataSource.AccessDataType == ZaldeTec.Models.Enums.AccessDataType.Read) ||
                        (dataSet.IsDirect && dataSet.DataSource.Category == DataSourceCategory.DWH);

    /// <summary>
    /// Narrower than the DWH check, because a direct DWH source counts only when it is
    /// read-only.
    /// </summary>
    public static readonly Expression<Func<DataSet, bool>> IsDsValidForCreationShadowRelationshipExpression =
         dataSet => !dataSet.IsDirect ||
                            (dataSet.DataSource.Category == DataSourceCategory.DWH && dataSet.DataSource.AccessDataType == ZaldeTec.Models.Enums.AccessDataType.Read);

    /// <summary>
    /// Compiled once for in-memory use. DataSource must be loaded for direct datasets, since it is
    /// read only when IsDirect is true.
    /// </summary>
    public static readonly Func<DataSet, bool> IsDsValidForCreationShadowRelationshipFunc = IsDsValidForCreationShadowRelationshipExpression.Compile();
}
