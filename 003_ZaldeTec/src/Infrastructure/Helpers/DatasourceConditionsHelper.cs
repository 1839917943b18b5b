/*
 * Defines two tests on a data source, each in two forms: writable data warehouse (category DWH
 * with ReadAndWrite access) and read-only data warehouse (DWH with Read access). The
 * expression-tree forms can be passed to Queryable.Where so a query provider translates them,
 * while the extension methods and Func delegates run as ordinary code on objects already loaded.
 * Each condition is written out separately for both forms, so a change to one must be copied to
 * the other or query results and in-memory checks will disagree.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class DatasourceConditionsHelper
    {
        /// <summary>
        /// Built once when the class initializes, and the property returns this same instance on
        /// every access.
        /// </summary>
        private static readonly Expression<Func<DataSource, bool>> _isWritableDwhExpression
            = dataSource => dataSource.Category == DataSourceCategory.DWH
                         && dataSource.AccessDataType == AccessDataType.ReadAndWrite;

        private static readonly Expression<Func<DataSource, bool>> _isReadOnlyDwhExpression
            = dataSource => dataSource.Category == DataSourceCategory.DWH
                         && dataSource.AccessDataType == AccessDataType.Read;

        /// <summary>
        /// Waits for deferred evaluation.
        /// This is typically the expression we pass to <see cref="Queryable.Where{TSource}(IQueryable{TSource}, System.Linq.Expressions.Expression{Func{TSource, bool}})"/> method.
        /// </summary>
        /// <remarks><see href="https://entityframework-extensions.net/advanced-techniques?dbengine=postgresql">Reusable filters for Entity Framework.</see></remarks>
        public static Expression<Func<DataSource, bool>> IsWritableDwhExpression
            => _isWritableDwhExpression;

        public static Expression<Func<DataSource, bool>> IsReadOnlyDwhExpression
            => _isReadOnlyDwhExpression;

        /// <summary>
        /// Must stay equal to the writable expression above. A source with Read access fails this
        /// test and passes IsReadOnlyDwh, so the two never both hold.
        /// </summary>
        public static bool IsWritableDwh(this DataSource dataSource)
            => dataSource.Category == DataSourceCategory.DWH
                && dataSource.AccessDataType == AccessDataType.ReadAndWrite;

        public static bool IsReadOnlyDwh(this DataSource dataSource)
            => dataSource.Category == DataSourceCategory.DWH
                && dataSource.AccessDataType == AccessDataType.Read;


        /// <summary>
        /// Waits for immediate evaluation, e.g.:
        /// <c>if (DatasourceConditionsHelper.IsWritableDwh(dataSource)) DoSomething();</c>.
        /// </summary>
        /// <remarks><see href="https://entityframework-extensions.net/advanced-techniques?dbengine=postgresql">Reusable filters for Entity Framework.</see></remarks>
        public static Func<DataSource, bool> IsWritableDwhCondition
            => IsWritableDwh;

        /// <summary>
        /// Wraps the extension method as a delegate, for use with Enumerable.Where over loaded data
        /// rather than in queries a provider must translate.
        /// </summary>
        public static Func<DataSource, bool> IsReadOnlyDwhCondition
            => IsReadOnlyDwh;
    }
}
