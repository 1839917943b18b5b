/*
 * Provides three ETL service operations. The first reads filter values for a folder dataset by
 * running its query string against the data warehouse. The second pages through datasets and gives
 * each one a raw select query and its transformations rendered as text. The third checks that an
 * incremental-combine field exists, belongs to the given table and passes validation. Query,
 * mapping and validation failures come back as error results instead of exceptions, but the
 * folder-category check throws.
 */
using System.Collections.Immutable;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.Audit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Resources;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.Interfaces;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.DataHandlers.TransformationHandlers;
using ZaldeTec.ETL.Data.ExcelFileProcessing.Processors.Interfaces;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Extensions;
using ZaldeTec.IAM.Interfaces;
using ZaldeTec.JobManager;
using ZaldeTec.Modules.JsonQueries.Section.FilterSection.Paginator;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.DataQuerying;
using ZaldeTec.Services.FilterOptionsHandling;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserHelpers.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.ETL;
using ZaldeTec.ViewModels.ETL.Operations;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.Converting;
using ZaldeTec.ViewModels.Common;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
	public async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken)
	{
		// The cast assumes the dataset is an EtlTable, and any other type throws an
		// InvalidCastException here.
		EtlTable etlTable = (EtlTable)dataset;
		if (etlTable.DataSource == null)
		{
			// Loads the data source by its key when the navigation property was not populated, so
			// the category check below has something to read.
			etlTable.DataSource = (await _db.DataSources.FindAsync(new object[1] { dataset.DataSourceId }, cToken))!;
		}
		// Only folder-category sources are accepted. Any other category throws rather than
		// returning an error result.
		if (etlTable.DataSource.Category != DataSourceCategory.Folder)
		{
			throw new ArgumentException("Using not folder dataset is prohibited by this method.");
		}
		QueryBuilder builder = new QueryBuilder(GetDefaultDataWarehouseHandler(), filterOptionsEtlPaginator.FilterOptionsEtlInput.QueryString);
		QueryResult queryResult;
		try
		{
			// Reads at most 100 rows with filters and security turned off, so the filter values
			// come from the unrestricted query output.
			queryResult = await _queryDataService.GetQueryResultAsync(dataset, builder, 100, applyFilters: false, applySecurity: false, cToken);
		}
		catch (Exception ex)
		{
			// A failing warehouse query is wrapped into an error result and never reaches
			// GetFilterValuesInnerAsync.
			return OperationResult.Error<EtlFilterViewModel>(ex);
		}
		return await GetFilterValuesInnerAsync(dataset, queryResult.QueryData, filterOptionsEtlPaginator, cToken);
	}

	public async Task<IOperationResult<PagedList<TextualDataSetTransformationsViewModel>>> TextualEtlTableTransformationsAsync(TextualDatasetsTransformationsRequest request, CancellationToken cToken)
	{
		try
		{
			// Ordering by creation date and then by Id gives a fixed order when dates tie, so
			// consecutive pages neither overlap nor skip rows.
			IQueryable<DataSet> queryable = from ds in _db.DataSets.Include((DataSet ds) => ds.Fields).Include((DataSet ds) => ds.Parameters)
				.Include((DataSet ds) => ds.DataSetTransformations)
				.Include((DataSet ds) => ds.DataSource)
				orderby ds.CreateDate descending, ds.Id
				select ds;
			// A null or empty id list applies no filter, so every dataset is paged.
			if (!request.DataSetIds.IsNullOrEmpty())
			{
				queryable = from ds in queryable
					where request.DataSetIds.Contains(((EtlTable)ds).Id)
					select ds;
			}
			// Paging happens before any per-dataset work, so only the current page's datasets
			// trigger warehouse or source calls.
			PagedList<DataSet> datasetsWithTransformations = await queryable.ToPagedListAsync<DataSet>(request, cToken);
			Dictionary<int, string> selectsDictionary = new Dictionary<int, string>();
			var source = from ds in datasetsWithTransformations.Data
				select new
				{
					DataSetId = ds.Id,
					Transformations = TextualEtlTools.CombineTransformationsToQuery(ds.DataSetTransformations.ToList())
				};
			Dictionary<int, List<string>> dictionary = source.ToDictionary(x => x.DataSetId, x => x.Transformations);
			// The warehouse handler is created on first need and reused for the rest of the page.
			AbstractDataWarehouseHandler? dwhHandler = null;
			foreach (DataSet dataset in datasetsWithTransformations.Data)
			{
				string? sqcsString = string.Empty;
				// For DataSet-type tables the stored QueryString parameter is used as is.
				// SingleOrDefault throws if more than one such parameter exists.
				if (((EtlTable)dataset).Type == EtlTableType.DataSet)
				{
					EtlTableParameter? etlTableParameter = (EtlTableParameter?)dataset.Parameters.SingleOrDefault((DataSetParameter p) => ((EtlTableParameter)p).Name == "QueryString");
					sqcsString = etlTableParameter?.Value;
				}
				else if (!dataset.IsDirect || ((EtlTable)dataset).DataSource.Category == DataSourceCategory.Table)
				{
					if (dwhHandler == null)
					{
						dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
					}
					// Warehouse queries select by ColumnAlias, while the direct-source branch
					// below selects by ColumnName.
					string[] columns = dataset.Fields.Select((DataSetField s) => ((EtlTableField)s).ColumnAlias).ToArray();
					string schemaName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(((EtlTable)dataset).Id, cToken);
					string baseQuery = (await dwhHandler.ConstructDataWarehouseBaseQueryAsync(dataset, cToken)).ToString();
					IImmutableList<string> listNamePrimaryKeysOfTable = await dwhHandler.GetListNamePrimaryKeysOfTableAsync(schemaName, DwhTableNameHelper.GetEtlTableName((EtlTable)dataset), cToken);
					if (listNamePrimaryKeysOfTable.Any())
					{
						// With primary keys Id and Code, this gives "<base> ORDER BY Id,Code",
						// which fixes the row order of the select.
						baseQuery = $"{baseQuery} {"ORDER BY"} {string.Join(',', listNamePrimaryKeysOfTable)}";
					}
					sqcsString = dwhHandler.ConstructQueryWithColumnNames(baseQuery, columns);
				}
				else
				{
					// The remaining case is a direct source that is not a table, so the query
					// targets the source system itself.
					IDatabaseSource dbSrcHandler = _dataHandlersService.GetDatabaseSourceHandler((EtlTable)dataset, false);
					DataSetParameter? dataSetParameter = dataset.Parameters.FirstOrDefault((DataSetParameter f) => ((EtlTableParameter)f).Name == "QueryString");
					if (dataSetParameter == null)
					{
						// A dataset without a QueryString is skipped here and later receives an
						// empty SelectDataSetRawQuery.
						continue;
					}
					string[] columns2 = dataset.Fields.Select((DataSetField s) => ((EtlTableField)s).ColumnName).ToArray();
					sqcsString = dbSrcHandler.ConstructQueryWithColumnNames(((EtlTableParameter)dataSetParameter).Value, columns2);
				}
				// TryAdd keeps the first query stored for an id and ignores any later one.
				selectsDictionary.TryAdd(((EtlTable)dataset).Id, sqcsString!);
			}
			// The mapped view models are then filled with the two values that the entity mapping
			// does not supply.
			PagedList<TextualDataSetTransformationsViewModel> mappedData = _mapper.Map<PagedList<TextualDataSetTransformationsViewModel>>(datasetsWithTransformations);
			foreach (TextualDataSetTransformationsViewModel viewModel in mappedData.Data)
			{
				viewModel.SelectDataSetRawQuery = (selectsDictionary.TryGetValue(viewModel.DataSetId, out var value) ? value : string.Empty);
				viewModel.TextualTransformations = (dictionary.TryGetValue(viewModel.DataSetId, out var value2) ? value2 : new List<string>());
			}
			return OperationResult.Success(mappedData);
		}
		catch (Exception ex)
		{
			// Any failure, even for a single dataset, fails the whole page.
			_logger.LogError(ex, "An error occurred while build textual transformation.");
			return OperationResult.Error<PagedList<TextualDataSetTransformationsViewModel>>(ex);
		}
	}

	public async Task<IOperationResult> ValidateExcelBaseCombineIncrementalFieldAsync(IIncrementalCombineContext context, CancellationToken cToken, IStringLocalizer<EtlApiController> localizer, int etlTableId)
	{
		DataSetField? incrementalField = await _db.DataSetFields.FindAsync(new object[1] { context.IncrementalFieldId }, cToken);
		if (incrementalField == null)
		{
			return OperationResult.Error(new Exception(localizer["IncrementalFieldNotFound"].Value));
		}
		// The cast assumes the field is an EtlTableField. A field from another table is rejected
		// before validation runs.
		if (((EtlTableField)incrementalField).EtlTableId != etlTableId)
		{
			return OperationResult.Error(new Exception(localizer["IncFieldNotRelated"].Value));
		}
		FluentValidation.Results.ValidationResult validationResult = await new IncrementalFieldValidator().ValidateAsync(incrementalField, cToken);
		if (!validationResult.IsValid)
		{
			// All validation errors are joined with newlines into a single exception message.
			return OperationResult.Error(new Exception(string.Join('\n', validationResult.Errors)));
		}
		return OperationResult.Success();
	}
}
