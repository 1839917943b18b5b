/*
 * Builds Oracle row-limiting SQL with ROWNUM instead of OFFSET; the nested ODBC variant forwards
 * its limit logic to an instance of the outer handler.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.DataHandlers.Implementation
{
    /// <summary>
    /// Handler for older Oracle versions (below 12)
    /// </summary>
    public sealed class OracleLegacyDataHandler : OracleDataHandler
    {
        public override DataSourceType Type { get; } = DataSourceType.OracleLegacy;

        /// <summary>
        /// Set true for this handler; its limit part is a WHERE filter rather than a trailing
        /// clause.
        /// </summary>
        public override bool AlwaysWrapQueriesWhenLimitPartIsAdded { get; } = true;

        public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        {
            // Null or zero offsets pass; any positive offset throws.
            if (offset is not null && offset > 0)
            {
                throw new QueryConstructionException("OFFSET is not supported in Oracle versions below 12.");
            }

            // A limit of 10 yields "WHERE ROWNUM <= 10".
            return $"{"WHERE"} {"ROWNUM"} <= {limit}";
        }

        public sealed class OdbcHandler : OracleDataHandler.OdbcHandler
        {
            /// <summary>
            /// Forwarding to this instance gives ODBC the same offset check and ROWNUM text.
            /// </summary>
            protected override OracleLegacyDataHandler DbHandler { get; } = new OracleLegacyDataHandler();

            public override DataSourceType Type { get; } = DataSourceType.OdbcOracleLegacy;
            public override bool AlwaysWrapQueriesWhenLimitPartIsAdded => DbHandler.AlwaysWrapQueriesWhenLimitPartIsAdded;

            public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) =>
                DbHandler.ConstructLimitOffsetPart(limit, offset, query);
        }
    }
}
