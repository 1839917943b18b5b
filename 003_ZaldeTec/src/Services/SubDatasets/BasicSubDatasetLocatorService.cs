/*
 * Builds the base query for a sub-dataset from a parent dataset's table in the data warehouse. It
 * also supplies the connection and the default parameter that go with that query.
 * GetDatasetQueryStringAsync resolves the parent's ETL schema and quotes the schema, table and
 * dataset name with the default warehouse handler. It then reads the stored column schema and
 * hands the column list and the table reference to a formatting helper.
 * GetDefaultDatasetParameters wraps that string as one "QueryString" parameter.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.SubDatasets
{
	public sealed class BasicSubDatasetLocatorService : ISubDatasetLocator
	{
		private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;

		private readonly IDataHandlersService _dataHandlersService;

		private readonly IDwhService _dwhService;

		private readonly IDwhSchemasProvider _dwhSchemasProvider;

		public BasicSubDatasetLocatorService(ZaldeTecDatabaseContext zaldeTecDatabase,
			IDataHandlersService dataHandlersService,
			IDwhService dwhService,
			IDwhSchemasProvider dwhSchemasProvider)
		{
			_zaldeTecDatabase = zaldeTecDatabase;
			_dataHandlersService = dataHandlersService;
			_dwhService = dwhService;
			_dwhSchemasProvider = dwhSchemasProvider;
		}

		public async Task<string> GetDatasetQueryStringAsync(int parentDatasetId, CancellationToken cToken = default)
		{
			// Rejects a default id before any database or warehouse call is made.
			IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, nameof(parentDatasetId), nameof(GetDatasetQueryStringAsync));

			ZaldeTec.DataHandlers.AbstractDataWarehouseHandler dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
			string datasetLocationSchema = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(parentDatasetId, cToken);
			string datasetLocationSchemaIdentifier = dwhHandler.QuoteIdentifier(datasetLocationSchema);

			// FirstAsync throws when no row matches, so a missing id fails here before the
			// FindAsync check below; the name becomes the alias of the base table.
			string parentDatasetName = await _zaldeTecDatabase.DataSets.Where(ds => ds.Id == parentDatasetId).Select(ds => ds.Name).FirstAsync(cToken);
			parentDatasetName = dwhHandler.QuoteIdentifier(parentDatasetName);

			DataSet parentDataset = await _zaldeTecDatabase.DataSets.FindAsync(new object[] { parentDatasetId }, cToken)
				?? throw new ArgumentException($"Cannot find dataset with id='{parentDatasetId}'", nameof(parentDatasetId));

			// Loads the datasource link, then its parameters on the returned object, so the
			// storable handler below gets a fully linked parent entity.
			await (await parentDataset.EnsureDatasourceLinkedAsync(_zaldeTecDatabase, cToken)).EnsureParametersLinkedAsync(_zaldeTecDatabase, cToken);

			// A null schema means the parent has no loaded ETL table, so the call fails instead of
			// building a query with no columns.
			List<string> selectedFields = (await _dataHandlersService.GetDefaultStorableHandler().GetEtlTableSchemaOrDefaultAsync(datasetLocationSchema, parentDataset, cToken)
				?? throw new ArgumentException("Parent dataset is not loaded"))
				.Select(ts => GetColumnString(ts)).ToList();

			string baseTableName = dwhHandler.QuoteIdentifier(DwhTableNameHelper.GetEtlTableName(parentDataset));
			// E.g. schema etl, table t and name Sales give q(etl).q(t) AS q(Sales), where q is the
			// handler's quoting.
			string baseTableDeclarationString = $"{datasetLocationSchemaIdentifier}.{baseTableName} AS {parentDatasetName}";
			return SubDatasetQueryFormatHelper.FormatSubDatasetQuery(selectedFields, baseTableDeclarationString);

			string GetColumnString(ZaldeTec.SerializationTypes.ColumnSchema ts)
			{
				string tableColumString = dwhHandler.QuoteIdentifier(ts.QueryFieldData.ColumnName);
				string? tableAlias = ts.QueryFieldData.ColumnAlias;
				// With no alias the bare quoted column is returned; with ColumnName amount and
				// alias Total the result is q(amount) AS q(Total).
				if (tableAlias is not null)
				{
					return $"{tableColumString} AS {dwhHandler.QuoteIdentifier(tableAlias)}";
				}

				return tableColumString;
			}
		}

		public Task<DataSource> GetDatasourceAsync(int parentDatasetId, CancellationToken cToken = default)
		{
			IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, nameof(parentDatasetId), nameof(GetDatasourceAsync));

			// The id is only validated; the same warehouse read-write source is returned for every
			// parent.
			return _dwhService.GetDwhReadAndWriteAsync(cToken);
		}

		public async Task<List<DataSetParameter>> GetDefaultDatasetParameters(int parentDatasetId, CancellationToken cToken = default)
		{
			IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(parentDatasetId, IdentifierType.Dataset, nameof(parentDatasetId), nameof(GetDefaultDatasetParameters));

			// Errors from building the query string propagate out of this call.
			return new List<DataSetParameter>
			{
				new DataSetParameter
				{
					Name = "QueryString",
					Value = await GetDatasetQueryStringAsync(parentDatasetId, cToken)
				}
			};
		}
	}
}
