/*
 * Returns a table's load-schedule settings after access checks, and returns one page of distinct
 * values for a filter field. GetEtlTableSchedulerAsync checks datasets and section access tables
 * in different ways, then maps the stored scheduler to a view model that matches its kind.
 * GetFilterValuesAsync runs the filter-options query on a sample of 100 rows and passes its result
 * to GetFilterValuesInnerAsync. That method finds the field's column position and builds a
 * distinct, searchable, paged query against the dataset's source, reading the total count and the
 * values from fixed columns.
 */
using System.Data;
using System.Linq.Expressions;
using System.Security.Claims;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Constants;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.DataHandlers.ETL;
using ZaldeTec.HangfireJobs.ETL;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Logging;
using ZaldeTec.Models;
using ZaldeTec.Models.DataSetTransformations;
using ZaldeTec.Models.DataSetTransformations.ProcedureTransformation;
using ZaldeTec.Models.DataSetTransformations.PythonScript;
using ZaldeTec.Models.DataSetTransformations.RTransformation;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Models.ETL.Transformations;
using ZaldeTec.Models.ETL.Transformations.ExcelParsing;
using ZaldeTec.Models.ETL.Transformations.FieldExclusion;
using ZaldeTec.Models.ETL.Transformations.FiltersOptionsQuery;
using ZaldeTec.Models.ETL.Transformations.GroupBy;
using ZaldeTec.Models.ETL.Transformations.Pivot;
using ZaldeTec.Models.ETL.Transformations.Query;
using ZaldeTec.Models.ETL.Transformations.Union;
using ZaldeTec.Models.ETL.Transformations.ViewOperation;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Logs;
using ZaldeTec.Models.Results;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Options;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Extensions;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.Jobs.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.ETL;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.Add;
using ZaldeTec.ViewModels.Etl.IncrementSettings;
using ZaldeTec.ViewModels.Etl.Transformations;
using ZaldeTec.ViewModels.Etl.Transformations.ExcelParsing;
using ZaldeTec.ViewModels.Etl.Transformations.FieldExclusion;
using ZaldeTec.ViewModels.Etl.Transformations.Filter;
using ZaldeTec.ViewModels.Etl.Transformations.FiltersOptionsQuery;
using ZaldeTec.ViewModels.Etl.Transformations.GroupBy;
using ZaldeTec.ViewModels.Etl.Transformations.Pivot;
using ZaldeTec.ViewModels.Etl.Transformations.Query;
using ZaldeTec.ViewModels.Etl.Transformations.Union;
using ZaldeTec.ViewModels.Etl.Transformations.ViewOperation;
using ZaldeTec.ViewModels.General;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
    public async Task<IOperationResult<EtlTableSchedulerViewModel>> GetEtlTableSchedulerAsync(int etlTableId, CancellationToken cToken = default)
    {
        // A missing id gives null and a NotFound result before any access check runs.
        var etlTable = await _db.EtlTables.SingleOrDefaultAsync(x => x.Id == etlTableId, cToken);

        if (etlTable is null)
            return OperationResult.NotFound<EtlTableSchedulerViewModel>();

        //check access (read and update operations must be allowed)
        if (etlTable is DataSet)
        {
            var currentUser = _usersService.GetCurrentUserClaimsPrincipal();

            var isReadAllowed = await _resourceService.IsResourceAccessible(currentUser, ResourceType.DataSet, etlTable.Id.ToString(), ZaldeTecOperations.Read, cToken: cToken);
            // The && short-circuits, so the update check is only queried once read access is
            // granted; if read is denied, modify counts as denied too.
            var isModifyAllowed = isReadAllowed && await _resourceService.IsResourceAccessible(currentUser, ResourceType.DataSet, etlTable.Id.ToString(), ZaldeTecOperations.Update, cToken: cToken);

            bool isSourceAccessible;

            if (etlTable.Type == EtlTableType.SubDataSet)
            {
                //SubDataset => verify that we can access to the parent dataset

                var subDataSetTreeNode = await _db.SubDatasetTreeNodes
                    .Include(n => n.Parent)
                    .SingleOrDefaultAsync(n => n.DatasetId == etlTable.Id, cToken);

                // If the tree node is missing or has no parent, the id is null, and the source
                // then counts as accessible with no further check.
                var parentDatasetId = subDataSetTreeNode?.Parent?.DatasetId;
                isSourceAccessible = parentDatasetId is null || await _resourceService.IsResourceAccessible(currentUser, ResourceType.DataSet, parentDatasetId.ToString(), ZaldeTecOperations.Read, cToken: cToken);
            }
            else
            {
                //check access on datasource
                var dataSourceId = etlTable.GetDataSourceId(true);
                // Datasets other than sub-datasets need read access on their data source.
                isSourceAccessible = await _resourceService.IsResourceAccessible(currentUser, ResourceType.DataSource, dataSourceId.ToString(), ZaldeTecOperations.Read, cToken: cToken);
            }

            // Both conditions must hold: a user who can update the dataset but cannot read its
            // source or parent is still denied.
            if (!isModifyAllowed || !isSourceAccessible)
                return OperationResult.AccessDenied<EtlTableSchedulerViewModel>();
        }
        else if (etlTable is SectionAccessTable sectionAccessTable)
        {
            //we try to get the scheduler of a section access => should check that we have access to this application
            await ((ICurrentUserProvider)_usersService).GetCurrentUserIdAsync(cToken);
            // Section access tables need update permission on their application, not on the table
            // itself.
            var isAppAccessible = await _accessChecker.CheckAsync<Models.Application, int>(sectionAccessTable.ApplicationId, updatePerms: AllowOperationType.Update, cToken: cToken);

            if (!isAppAccessible)
                return OperationResult.AccessDenied<EtlTableSchedulerViewModel>();
        }

        // Only the first scheduler found for the table is used; null falls through to the default
        // branch below.
        var scheduler = await _db.EtlTableLoadSchedulers.FirstOrDefaultAsync(f => f.EtlTableId == etlTableId, cToken);

        switch (scheduler)
        {
            // A section access scheduler maps only cron, enabled flag and time zone, with no
            // increment settings.
            case SectionAccessTableLoadScheduler:
                {
                    var saModel = new EtlTableSchedulerViewModel
                    {
                        CronExpression = scheduler.CronExpression,
                        Enabled = scheduler.IsEnabled,
                        TimeZone = scheduler.TimeZone
                    };

                    return OperationResult.Success(saModel);
                }

            // Here the increment settings are built from IncrementalType. ByField and
            // ByFieldAndOffset dereference their nullable field id and offset with .Value, which
            // throws InvalidOperationException if those columns are null. Any other mode leaves
            // IncrementSettings null.
            case DataSetLoadScheduler dlscheduler:
                {
                    var dsModel = new DataSetSchedulerViewModel
                    {
                        CronExpression = dlscheduler.CronExpression,
                        Enabled = dlscheduler.IsEnabled,
                        TimeZone = dlscheduler.TimeZone,

                        IncrementSettings = dlscheduler.IncrementalType switch
                        {
                            IncrementalTransferMode.Simple => new SimpleIncrementSettingsViewModel
                            {
                                Type = IncrementalTransferMode.Simple
                            },

                            IncrementalTransferMode.ByField => new IncrementSettingsWithFieldViewModel
                            {
                                Type = IncrementalTransferMode.ByField,
                                FieldId = dlscheduler.IncrementalFieldId!.Value
                            },

                            IncrementalTransferMode.ByFieldAndOffset => new IncrementSettingsWithFieldAndOffsetViewModel
                            {
                                Type = IncrementalTransferMode.ByFieldAndOffset,
                                FieldId = dlscheduler.IncrementalFieldId!.Value,
                                FieldOffset = dlscheduler.IncrementalFieldOffset!.Value
                            },

                            _ => null
                        },
                    };

                    return OperationResult.Success(dsModel);
                }

            default:
                // With no scheduler, or a scheduler of another kind, the call still succeeds,
                // returning an empty dataset view model with default values.
                return OperationResult.Success(new DataSetSchedulerViewModel());
        }
    }

    public async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        // Both checks throw ArgumentNullException before any query is sent, so the inner method
        // can rely on DataSource being set.
        ArgumentNullException.ThrowIfNull(dataset, nameof(dataset));
        ArgumentNullException.ThrowIfNull(dataset.DataSource);

        QueryResult queryResult;

        try
        {
            // Only 100 sample rows are fetched; the result is needed for its column layout, which
            // the distinct query is built on.
            queryResult = await GetQueryResultAsync(
                dataset,
                filterOptionsEtlPaginator.FilterOptionsEtlInput.QueryString,
                sampleSize: 100,
                cToken: cToken
            );
        }
        catch (Exception ex)
        {
            // Any failure while running the options query becomes an Error result instead of
            // propagating, including cancellation, since it is also an Exception.
            return OperationResult.Error<EtlFilterViewModel>(ex);
        }

        return await GetFilterValuesInnerAsync(dataset, queryResult.QueryData, filterOptionsEtlPaginator, cToken);
    }

    private async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesInnerAsync(DataSet dataset, QueryData filterOptionsQueryData, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        // Get the filter option value from query result
        var dataSource = dataset.DataSource!;

        var firstRow = filterOptionsQueryData.Rows.FirstOrDefault();
        // The column position is taken from the first row's cell names. If the query returned no
        // rows, index stays -1 even when the field exists in the query.
        int index = firstRow?.FindIndex(x => x.Name == filterOptionsEtlPaginator.FilterOptionsEtlInput.FieldName) ?? -1;

        if (index == -1)
        {
            // A missing field is reported as Success, not as an error. It carries a single
            // placeholder entry (page 1, size 1, total 1) and an error message key for the client
            // to show.
            return OperationResult.Success(new EtlFilterViewModel
            {
                FilterName = filterOptionsEtlPaginator.FilterOptionsEtlInput.FieldName,
                FilterValues = new PaginatedList<string>(new List<string>() { TranslationKeys.NoValuesToDisplay }, 1, 1, 1),

                ErrorMessage = TranslationKeys.FilterOptionQueryDoesNotContainField
            });
        }

        var queryBuilder = _queryBuilderService.GetQueryBuilder(dataSource);
        var querySettings = _dataSourceFactoryService.GetQueryDatabaseSource(dataSource);

        //FilterColumn fieldId was needed to identify the selected field in the Filter Table
        var fieldId = filterOptionsEtlPaginator.FilterOptionsEtlInput.FilterColumn?.Id;

        // PageIndex is one-based in the input and converted here to zero-based: page 3 becomes 2,
        // and a missing page becomes 0. The schema name is built from the dataset id, so id 42
        // gives "zaldetec_42". Page size defaults to 10.
        var query = queryBuilder.BuildDistinctQuery(
            queryResult: filterOptionsQueryData,
            fieldIndex: index,
            schemaName: $"zaldetec_{dataset.Id}",
            searchString: filterOptionsEtlPaginator.FilterOptions?.SearchString,
            pageIndex: (filterOptionsEtlPaginator.FilterOptions?.PageIndex ?? 1) - 1, // FilterOptions.PageIndex starts to 1
            pageSize: filterOptionsEtlPaginator.FilterOptions?.PageSize ?? 10,
            filterValues: true
        );

        // Setting canReturnEmptyResult lets a search with no matches yield an empty list instead
        // of a failure.
        var reader = await querySettings.QueryAsync(dataset.DataSource!, query, canReturnEmptyResult: true, cToken: cToken);

        var results = new List<string>();

        // Each row of the distinct query carries the total match count in column 0 and one value
        // in column 1. Null cells come back as DBNull, whose ToString is an empty string.
        while (reader.Read())
        {
            // 0 is total count column
            // 1 is selected value column
            results.Add(reader.GetValue(1).ToString() ?? string.Empty);
        }

        int totalRecords = 0;
        // The total is read from column 0 only when at least one row came back; with no rows it
        // stays 0. int.Parse throws if that column does not hold an integer.
        if (results.Count > 0)
            totalRecords = int.Parse(reader.GetValue(0).ToString()!);

        // The page index is passed back one-based, as received, not as the zero-based value used
        // in the query.
        return OperationResult.Success(new EtlFilterViewModel
        {
            FilterName = filterOptionsEtlPaginator.FilterOptionsEtlInput.FieldName,
            FilterValues = new PaginatedList<string>(
                results,
                filterOptionsEtlPaginator.FilterOptions?.PageIndex ?? 1,
                filterOptionsEtlPaginator.FilterOptions?.PageSize ?? 10,
                totalRecords
            )
        });
    }
}
