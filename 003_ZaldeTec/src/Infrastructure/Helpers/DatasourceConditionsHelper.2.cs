/*
 * Holds two data warehouse checks, writable and read-only, each in two forms: expression trees
 * that LINQ providers such as Entity Framework can translate to SQL, and extension methods with
 * delegates for objects already in memory.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Содержит набор часто используемых условий для LINQ запросов источников данных (см. пример)
/// </summary>
/// <example><code>
/// {@code db.DataSources.Where(DataSourcesConditionsHelper.IsWritableDwhExpression)}
/// </code>
/// </example>
public static class DatasourceConditionsHelper
{
    public static Expression<Func<DataSource, bool>> IsWritableDwhExpression => _isWritableDwhExpression;

    /// <summary>
    /// The expression and the IsWritableDwh method state the same rule and must be changed
    /// together, or database queries and in-memory checks will disagree; the read-only pair below
    /// has the same coupling.
    /// </summary>
    private static readonly Expression<Func<DataSource, bool>> _isWritableDwhExpression =
        dataSource => dataSource.Category == DataSourceCategory.Dwh && dataSource.AccessDataType == AccessDataType.ReadAndWrite;

    public static Expression<Func<DataSource, bool>> IsReadOnlyDwhExpression => _isReadOnlyDwhExpression;

    private static readonly Expression<Func<DataSource, bool>> _isReadOnlyDwhExpression =
        dataSource => dataSource.Category == DataSourceCategory.Dwh && dataSource.AccessDataType == AccessDataType.Read;

    public static bool IsWritableDwh(this DataSource dataSource)
    {
        return dataSource.Category == DataSourceCategory.Dwh && dataSource.AccessDataType == AccessDataType.ReadAndWrite;
    }

    public static bool IsReadOnlyDwh(this DataSource dataSource)
    {
        return dataSource.Category == DataSourceCategory.Dwh && dataSource.AccessDataType == AccessDataType.Read;
    }

    /// <summary>
    /// Method-group delegates over the extension methods, for APIs that take a Func rather than an
    /// Expression.
    /// </summary>
    public static Func<DataSource, bool> IsWritableDwhCondition => IsWritableDwh;

    public static Func<DataSource, bool> IsReadOnlyDwhCondition => IsReadOnlyDwh;
}
