/*
 * Supplies the base query for tables stored in the data warehouse by delegating to the warehouse
 * handler's own base-query construction, with no probe query and no splitting of transformations
 * between source and warehouse.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Constants;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Queries;

using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using System;
using static ZaldeTec.Constants.DataTypeConstants;

namespace ZaldeTec.DataHandlers.MetaInformation.Implemenation;

public class DwhMetaInformationHandler : AbstractDwhMetaInformationHandler
{
    public DwhMetaInformationHandler(ZaldeTecDatabaseContext dbContext,
                                     IDataHandlersService dataHandlersService, IDataSourceService _dataSourceService) : base(dbContext, dataHandlersService, _dataSourceService) { }
    /// <summary>
    /// dataSource is only null-checked here, and the query comes from
    /// ConstructDataWarehouseBaseQueryAsync for the ETL table. etlTable is checked by the public
    /// entry point before this runs.
    /// </summary>
    protected override Task<QueryBuilder?> GetBaseQueryOrDefaultAsync(AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));

        return databaseHandler.ConstructDataWarehouseBaseQueryAsync(etlTable, cToken);
    }
}
