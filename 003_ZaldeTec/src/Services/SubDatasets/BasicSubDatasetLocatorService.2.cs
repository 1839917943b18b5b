/*
 * Builds what a sub-dataset needs to read from its parent dataset's table in the data warehouse.
 * GetDatasetQueryStringAsync finds the parent's storage schema, name and column schema, quotes
 * each identifier with the default warehouse handler, and passes them to a QueryBuilder.
 * GetDefaultDatasetParameters wraps that query as one "QueryString" parameter. GetDatasourceAsync
 * returns the warehouse's read-and-write data source. Each public method first passes the id to
 * IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using System;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.DataHandlers;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Extensions;

namespace ZaldeTec.Services.SubDatasets
{
    /// <summary>
    /// Provides information to locate a sub-dataset that is created from a parent dataset.
    /// </summary>
    public sealed class BasicSubDatasetLocatorService : ISubDatasetLocator
    {
        private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IDwhService _dwhService;
        private readonly IDwhSchemasProvider _dwhSchemasProvider;

        public BasicSubDatasetLocatorService(ZaldeTecDatabaseContext zaldeTecDatabase, IDataHandlersService dataHandlersService, IDwhService dwhService,
            IDwhSchemasProvider dwhSchemasProvider)
        {
            _zaldeTecDatabase = zaldeTecDatabase;
            _dataHandlersService = dataHandlersService;
            _dwhService = dwhService;
            _dwhSchemasProvider = dwhSchemasProvider;
        }

        public async Task<string> GetDatasetQueryStringAsync(int parentDatasetId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, parameterName: nameof (parentDatasetId));

            var dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
            var datasetLocationSchema = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(parentDatasetId, cToken);
            var datasetLocationSchemaIdentifier = dwhHandler.QuoteIdentifier(datasetLocationSchema);
            // FirstAsync throws InvalidOperationException when no dataset has this id, so a
            // missing id fails here, before the FindAsync check below is reached.
            var parentDatasetName = await _zaldeTecDatabase.DataSets
                .Where(ds => ds.Id == parentDatasetId)
                .Select(ds => ds.Name)
                .FirstAsync(cToken);
            // The quoted dataset name is used only as the alias in the FROM clause, not as the
            // physical table name.
            parentDatasetName = dwhHandler.QuoteIdentifier(parentDatasetName);

            // The full entity is needed here because the linking calls below and the schema and
            // table-name lookups all take the dataset object.
            var parentDataset = await _zaldeTecDatabase.DataSets.FindAsync(new object?[] {parentDatasetId}, cToken)
                                ?? throw new ArgumentException($"Cannot find dataset with id='{parentDatasetId}'", nameof (parentDatasetId));

            // ensure everything which depends on this EtlTable is loaded
            await (await parentDataset.EnsureDatasourceLinkedAsync(_zaldeTecDatabase, cToken))
                .EnsureParametersLinkedAsync(_zaldeTecDatabase, cToken);

            var storableHandler = _dataHandlersService.GetDefaultStorableHandler();
            // The column schema is looked up under the storage schema resolved above; a null
            // result is reported as the parent not being loaded.
            var parentDatasetTableSchema = await storableHandler.GetEtlTableSchemaOrDefaultAsync(datasetLocationSchema, parentDataset, cToken)
                                           ?? throw new ArgumentException("Parent dataset is not loaded");
            // Keys are quoted column names, so two schema entries with the same column name make
            // ToDictionary throw; a column without an alias maps to null instead of a quoted
            // alias.
            var selectElements = parentDatasetTableSchema.ToDictionary(
                ts => dwhHandler.QuoteIdentifier(ts.QueryFieldData.ColumnName),
                ts =>
                {
                    var columnAlias = ts.QueryFieldData.ColumnAlias;
                    return columnAlias != null ? dwhHandler.QuoteIdentifier(columnAlias) : null;
                });

            // The table name comes from the dataset through DwhTableNameHelper, so the FROM part
            // reads schema.table AS datasetName, each part quoted.
            var tblName = dwhHandler.QuoteIdentifier(DwhTableNameHelper.GetEtlTableName(parentDataset));

            var queryBuilder = new QueryBuilder(dwhHandler)
            {
                FromPart = $"{datasetLocationSchemaIdentifier}.{tblName} AS {parentDatasetName}"
            };
            queryBuilder.AddSelectElements(selectElements);

            return queryBuilder.ToString();
        }

        public Task<DataSource> GetDatasourceAsync(int parentDatasetId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, parameterName: nameof (parentDatasetId));

            // The parent id is only checked; the returned data source does not depend on which
            // parent is given.
            return _dwhService.GetDwhReadAndWriteAsync(cToken);
        }

        public async Task<List<DataSetParameter>> GetDefaultDatasetParameters(int parentDatasetId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, parameterName: nameof (parentDatasetId));

            // The list always holds exactly one parameter, and any failure while building the
            // query propagates to the caller.
            var argumentsList = new List<DataSetParameter>
            {
                new () {Name = "QueryString", Value = await GetDatasetQueryStringAsync(parentDatasetId, cToken)}
            };

            return argumentsList;
        }
    }
}
