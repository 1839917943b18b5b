/*
 * Builds row-limit SQL for Oracle versions below 12, which have no OFFSET: limits become a ROWNUM
 * filter, and queries are always wrapped when one is added. The nested ODBC handler keeps its own
 * instance of the outer handler and forwards both limit members to it, so ODBC connections produce
 * the same SQL.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.QueryBuilders;
using System;
using System.Buffers;
using System.Data.Common;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.DataHandlers.Implementation
{
  public sealed class OracleLegacyDataHandler : OracleDataHandler
  {
    /// <inheritdoc />
    public override DataSourceType Type => DataSourceType.OracleLegacy;

    public sealed class OdbcHandler : ZaldeTec.DataHandlers.Implementation.OracleDataHandler.OdbcHandler
    {
      /// <summary>
      /// Each OdbcHandler owns a separate outer-handler instance, which serves as its DbHandler.
      /// </summary>
      private readonly OracleLegacyDataHandler _handler = new();
      protected override OracleLegacyDataHandler DbHandler { get => _handler; }

      /// <inheritdoc />
      public override DataSourceType Type => DataSourceType.OdbcOracleLegacy;

      /// <inheritdoc />
      public override bool AlwaysWrapQueriesWhenLimitPartIsAdded => DbHandler.AlwaysWrapQueriesWhenLimitPartIsAdded;

      /// <inheritdoc />
      public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) => DbHandler.ConstructLimitOffsetPart(limit, offset, query);
    }

    /// <inheritdoc />
    public override bool AlwaysWrapQueriesWhenLimitPartIsAdded => true;

    /// <inheritdoc />
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
      // A null or zero offset is accepted; any positive offset throws.
      if (offset != null && offset > 0)
        throw new Exceptions.Concrete.QueryConstructionException("OFFSET is not supported in Oracle versions below 12.");

      // The limit is a WHERE filter rather than a trailing clause, so queries are always wrapped;
      // for example, a limit of 10 gives "WHERE <RowNum keyword> <= 10".
      return $"WHERE {OracleKeyword.RowNum} <= {limit}";
    }
  }
}
