/*
 * Supplies the data-warehouse base query for an ETL table by asking the database handler to build
 * it, after checking that the handler and the data source are present.
 */
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.DataHandlers.MetaInformation.Implemenation
{
    public class DwhMetaInformationHandler : AbstractDwhMetaInformationHandler
    {
        public DwhMetaInformationHandler(ZaldeTecDatabaseContext dbContext,
            IDataHandlersService dataHandlersService,
            IDataSourceService _dataSourceService) : base(dbContext, dataHandlersService, _dataSourceService)
        {
        }

        protected override Task<QueryBuilder> GetBaseQueryOrDefaultAsync(AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(databaseHandler);
            ArgumentNullException.ThrowIfNull(dataSource);

            // The task is returned without being awaited, so the null checks above throw at the
            // call itself rather than inside a task. The data source is checked but not passed on.
            return databaseHandler.ConstructDataWarehouseBaseQueryAsync(etlTable, cToken);
        }
    }
}
