using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers
{
    /// <summary>
    /// Содержит набор часто используемых условий для LINQ запросов датасетов (см. пример)
    /// </summary>
    /// <example><code>
    /// {@code db.DataSets.Where(DataSetsConditionsHelper.IsDataSetFromDwhExpression)}
    /// </code>
    /// </example>
    public static class DataSetsConditionsHelper
    {
        /// <summary>
        /// True for datasets whose Id is not in the list and whose type is not Empty. The list is
        /// captured, not copied, so it is read when the query runs.
        /// </summary>
        public static Expression<Func<DataSet, bool>> IsDatasetForReplaced(IEnumerable<int> existingDataSetsInModel)
        {
            return dataSet => !existingDataSetsInModel.Contains(dataSet.Id) &&
                              dataSet.Type != ETLTableType.Empty;
        }

        /// <summary>
        /// Данное выражение подходит как под условия, когда выбранный склад является исходным,
        /// так и под условия, когда выбранный склад является связующим
        /// </summary>
        public static readonly Expression<Func<DataSet, bool>> IsDataSetFromDwhExpression =
            dataSet => !dataSet.IsDirect ||
                       (dataSet.DataSource.Category == DataSourceCategory.Dwh && dataSet.DataSource.AccessDataType == AccessDataType.Read) ||
                       (dataSet.IsDirect && dataSet.DataSource.Category == DataSourceCategory.Dwh);

        /// <summary>
        /// Same as IsDataSetFromDwhExpression without its last clause, so a direct dataset on a
        /// read-write warehouse is excluded.
        /// </summary>
        public static readonly Expression<Func<DataSet, bool>> IsDsValidForCreationShadowRelationshipExpression =
            dataSet => !dataSet.IsDirect ||
                       (dataSet.DataSource.Category == DataSourceCategory.Dwh && dataSet.DataSource.AccessDataType == AccessDataType.Read);

        /// <summary>
        /// Compiled once from the expression for in-memory use, so the two cannot drift apart.
        /// </summary>
        public static readonly Func<DataSet, bool> IsDsValidForCreationShadowRelationshipFunc = IsDsValidForCreationShadowRelationshipExpression.Compile();
    }
}
