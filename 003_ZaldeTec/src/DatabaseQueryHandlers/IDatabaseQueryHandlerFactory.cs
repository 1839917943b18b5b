/*
 * Maps a DataSourceType to a matching formula handler and query handler, one factory method for
 * each.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DatabaseQueryHandlers;

public interface IDatabaseQueryHandlerFactory
{
    IDatabaseFormulaHandler CreateDatabaseFormulaHandler(DataSourceType dataSourceType);
    IDatabaseQueryHandler CreateDatabaseQueryHandler(DataSourceType dataSourceType);
}
