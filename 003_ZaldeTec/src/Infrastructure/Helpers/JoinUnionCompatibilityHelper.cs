/*
 * Finds whether a join or union chain needs a data warehouse. When the source is not direct, it
 * walks the transformations in SortOrder. It returns the first target dataset that is not direct,
 * or that is direct on a read-write DWH data source; null means no such target.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers;

internal static class JoinUnionCompatibilityHelper
{
    public static DataSet? GetFirstDataSetRequiringDataWarehouse(
        bool sourceIsDirect,
        IEnumerable<DataSetTransformationViewModel> joinUnionTransformations,
        IEnumerable<DataSet> targetDataSets)
    {
        ArgumentNullException.ThrowIfNull(joinUnionTransformations);
        ArgumentNullException.ThrowIfNull(targetDataSets);

        if (sourceIsDirect)
        {
            return null;
        }

        // ToDictionary throws if two target datasets share an Id.
        var targetDataSetMap = targetDataSets.ToDictionary(dataSet => dataSet.Id);

        foreach (var transformation in joinUnionTransformations.OrderBy(t => t.SortOrder))
        {
            var targetDataSetId = transformation.TransformationParams?.TargetDataSetId;
            if (!targetDataSetId.HasValue)
            {
                // Transformations with no target id, or with an id missing from targetDataSets,
                // are skipped rather than treated as failures.
                continue;
            }

            if (!targetDataSetMap.TryGetValue(targetDataSetId.Value, out var targetDataSet))
            {
                continue;
            }

            if (!targetDataSet.IsDirect)
            {
                return targetDataSet;
            }

            // Example: target A (direct, read-only DWH) followed by B (direct, read-write DWH)
            // returns B.
            if (targetDataSet.DataSource?.Category == DataSourceCategory.DWH &&
                targetDataSet.DataSource.AccessDataType == AccessDataType.ReadAndWrite)
            {
                return targetDataSet;
            }
        }

        return null;
    }
}
