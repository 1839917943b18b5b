/*
 * Specialises the meta-information handler for tables read from the data warehouse: the source
 * handler is always the default warehouse handler, and results are streamed through the
 * warehouse-specific call instead of the general one.
 */
using ZaldeTec.DatabaseContext;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using System;

namespace ZaldeTec.DataHandlers.MetaInformation;

public abstract class AbstractDwhMetaInformationHandler : AbstractDataBaseMetaInformationHandler
{
    public AbstractDwhMetaInformationHandler(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, IDataSourceService dataSourceService) : base(dbContext, dataHandlersService, dataSourceService) { }

    protected override AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable) => _dataHandlersService.GetDefaultDataWarehouseHandler();

    /// <summary>
    /// Same null checks as the base version, but the query text goes to
    /// GetDataWarehouseQueryResultStreamedAsync, which takes no extra argument between the text and
    /// the token.
    /// </summary>
    protected override async Task<QueryResultStreaming?> GetQueryResultStreamingAsync(AbstractDatabaseHandler databaseHandler, 
                                                                            DataSource dataSource, 
                                                                            ReadOnlyQuery metaInfoQuery,
                                                                            CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));
        ArgumentNullException.ThrowIfNull(metaInfoQuery, nameof(metaInfoQuery));

        return await databaseHandler.GetDataWarehouseQueryResultStreamedAsync(dataSource, metaInfoQuery.ToString(), cToken);
    }
}
