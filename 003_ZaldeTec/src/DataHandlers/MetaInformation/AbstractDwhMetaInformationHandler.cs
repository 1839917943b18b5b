/*
 * Sends metadata lookups for ETL tables to the data warehouse. The database handler is always the
 * service's default warehouse handler, and the metadata query runs as that handler's streamed
 * warehouse query. Subclasses still supply the base query.
 */
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.DataHandlers.MetaInformation
{
    public abstract class AbstractDwhMetaInformationHandler : AbstractDataBaseMetaInformationHandler
    {
        public AbstractDwhMetaInformationHandler(ZaldeTecDatabaseContext dbContext,
            IDataHandlersService dataHandlersService,
            IDataSourceService dataSourceService) : base(dbContext, dataHandlersService, dataSourceService)
        {

        }
        /// <summary>
        /// The table argument plays no part in the choice, so every ETL table gets the same
        /// warehouse handler.
        /// </summary>
        protected override AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable)
        {
            return this._dataHandlersService.GetDefaultDataWarehouseHandler();
        }

        protected override async Task<QueryResultStreaming> GetQueryResultStreamingAsync(AbstractDatabaseHandler databaseHandler, DataSource? dataSource, ReadOnlyQuery metaInfoQuery, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(databaseHandler);
            // The override signature lets dataSource be null, but a null value throws
            // ArgumentNullException here before any query runs.
            ArgumentNullException.ThrowIfNull(dataSource);
            ArgumentNullException.ThrowIfNull(metaInfoQuery);

            return await databaseHandler.GetDataWarehouseQueryResultStreamedAsync(dataSource, metaInfoQuery.ToString(), cToken);
        }
    }
}
