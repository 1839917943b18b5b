/*
 * Builds a preview of one data set's rows for an application, as an HTTP GET endpoint on the data
 * sets API controller. It first checks that the application, a data source and the data set exist.
 * It then checks the user's access, which differs depending on whether the application has a
 * section access table. Next it narrows the data set's fields and collects row filters for the
 * user. It passes these to the query data service and maps the returned columns back to field ids
 * as headers. ClickHouse, HTTP and token errors are turned into error responses or a redirect that
 * later repeats the same request.
 */
using System.Net.Http;
using System.Text.Json;
using ClickHouse.Client;
using Cronos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Repositories;
using ZaldeTec.Services.SectionAccess.OperationResults;
using System;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Services;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ApiControllers.DataSets;

public sealed partial class DataSetsApiController
{
    /// <summary>
    /// Get preview of data set with unique ID by passed data set identifier and application identifier [BETA].
    /// </summary>
    /// <remarks>
    /// This method is still in beta and therefore can change in future version.
    /// <br />
    /// <para />
    /// <para /><b>Request data example:</b>
    /// <para />
    /// 
    ///     {
    ///       "headers": [
    ///         0,
    ///         1,
    ///         2,
    ///         3,
    ///         4,
    ///         5,
    ///         6,
    ///         7,
    ///         8
    ///       ],
    ///       "data": [
    ///         [
    ///           "8",
    ///           "Street4",
    ///           "8756",
    ///           "54",
    ///           "Vilnius4",
    ///           "Apartment8",
    ///           "2023-01-08 16:27:37",
    ///           "Client4",
    ///           "2023-01-05 09:01:55"
    ///         ],
    ///         [
    ///           "6",
    ///           "Street1",
    ///           "8756",
    ///           "32",
    ///           "Vilnius1",
    ///           "Apartment3",
    ///           "2023-01-03 16:26:34",
    ///           "Client1",
    ///           "2023-01-05 09:01:55"
    ///         ],
    ///         [
    ///           "7",
    ///           "Street3",
    ///           "8756",
    ///           "23",
    ///           "Vilnius3",
    ///           "Apartment5",
    ///           "2023-01-08 16:27:16",
    ///           "Client3",
    ///           "2023-01-05 09:01:55"
    ///         ]
    ///       ],
    ///       "dataset": {
    ///         "id": 1,
    ///         "name": "dataset",
    ///         "dataSourceName": "dev-clickhouse",
    ///         "lastSuccessReload": "2023-01-10 09:01:55",
    ///         "description": "for testing purposes"
    ///       }
    ///     }
    /// </remarks>
    /// 
    /// <param name="datasetId">The data set's identifier</param>
    /// <param name="applicationId">The application's identifier</param>
    /// <param name="cToken">The cancellation token</param>
    /// <response code="200">The preview of data set</response>
    /// <response code="400">Problem with passed input data</response>
    /// <response code="401">API authorisation error</response>
    /// <response code="403">Access denied</response>
    /// <response code="404">Passed information not found</response>
    /// <response code="422">Authentication error</response>
    /// <response code="500">Internal server error</response>
    [Obsolete]
    [HttpGet("model-table-preview")]
    [ProducesResponseType(typeof(ModelTablePreviewResultViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetModelTablePreview(
        [FromQuery(Name = "dataset_id")] int datasetId,
        [FromQuery(Name = "application_id")] Guid applicationId,
        CancellationToken cToken)
    {
        // These defaults stay as they are when the requested data set is the section access table
        // itself, so its preview runs with no row filters and an empty field list.
        var sectionAccessDataSetExists = false;
        var dataFilterGroups = new List<DataFilterGroup>();
        var fields = Array.Empty<string>();

        // Fields are loaded up front and by data set id alone, before any access check; later
        // branches narrow this list by the user's omitted fields, and the final list drives both
        // the header mapping and the empty-result shortcut.
        var dataSetFields = await Db.EtlTableFields.Where(x => x.EtlTableId == datasetId).ToListAsync(cToken);

        // Takes the end date of the most recent finished transfer job for this data set, or the
        // default value if none has finished. It runs outside the try block, so a database failure
        // here is not caught by the handlers below.
        var lastSuccessfulDateEnd = await Db.DataTransferJobInfos.AsNoTracking()
            .Where(d => d.EtlTable.Id == datasetId && d.Status == DataTransferJobStatus.Finished)
            .OrderByDescending(d => d.DateEnd)
            .Select(d => d.DateEnd)
            .FirstOrDefaultAsync(cToken);

        try
        {
            EtlTable dataSet;
            bool isSectionAccessTable;

            // The trace scope covers only the existence and access checks; the calendar refresh
            // and the preview query run after it closes.
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Business checks"))
            {
                var application = await Db.Applications.AsNoTracking()
                    .Include(a => a.ApplicationDataSets)
                    .ThenInclude(ads => ads.DataSet)
                    .FirstOrDefaultAsync(a => a.ExternalId == applicationId, cToken);

                if (application == null)
                    return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);

                await _applicationDataContainer.InitializeAsync(application.Id, cToken);

                var currentUserId = await UsersService.GetCurrentUserIdAsync(cToken);

                // A Success status means the application has a section access table. That switches
                // the rest of the method from the ordinary read checks to section access field and
                // row restrictions.
                var accessResult = await _sectionAccessTablesService.GetAsync(application.Id, cToken);

                if (accessResult.Status == StatusOperation.Success)
                {
                    sectionAccessDataSetExists = true;

                    // Previewing the section access table itself requires Update access on the
                    // application, not just Read.
                    if (datasetId == accessResult.Result.Id)
                    {
                        var haveAppEditAccess = await AccessCheckerFacade.WithUser(currentUserId).CheckAsync<Application, int>(application.Id,
                            AllowOperationType.Update, cToken);

                        if (!haveAppEditAccess)
                            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                                StatusCodes.Status403Forbidden);
                    }
                }

                DataSource dataSource;

                // The warehouse source is used when any linked data set is not direct or when a
                // section access table exists. Otherwise the first data source linked to the
                // application is used. The result here is only checked for null; the data set's
                // own source is loaded separately below.
                if (application.ApplicationDataSets.Exists(a => !a.DataSet.IsDirect) || sectionAccessDataSetExists)
                {
                    dataSource = await DwhService.GetDwhReadAndWriteAsync(cToken);
                }
                else
                {
                    dataSource = await Db.DataSources.FirstOrDefaultAsync(ds =>
                        Db.ApplicationDataSources.Any(
                            ads => ads.ApplicationId == application.Id && ads.DataSourceId == ds.Id), cToken);
                }

                if (dataSource == null)
                {
                    return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                await _applicationDataContainer.InitializeAsync(application.Id, cToken);

                dataSet = await Db.EtlTables.AsNoTracking().FirstOrDefaultAsync(x => x.Id == datasetId, cToken);

                if (dataSet == null)
                {
                    return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                // Computed once and reused later to skip field narrowing and to label the
                // response.
                isSectionAccessTable = dataSet is SectionAccessTable;
                var dataSourceId = EtlHelper.GetDataSourceId(dataSet);
                // Parameters are included with the data source, and the source is attached to the
                // no-tracking data set before it is handed to the query service.
                dataSet.DataSource = await Db.DataSources.Include(x => x.Parameters)
                    .FirstOrDefaultAsync(x => x.Id == dataSourceId, cToken);

                // With a section access table, these application and data set read checks are
                // skipped, and access is governed by the section access restrictions applied
                // further down. The recursive data set check is requested only when the setting is
                // on and the data set is a direct DataSet.
                if (!sectionAccessDataSetExists)
                {
                    var haveReadAccess = await AccessCheckerFacade.WithUser(currentUserId).CheckAsync<Application, int>(
                        application.Id, AllowOperationType.Read, cToken);

                    if (!haveReadAccess)
                        return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                            StatusCodes.Status403Forbidden);

                    var resourceAccessChecker = await DataSetsService.CheckDataSetAccessibilityAsync(new[] { dataSet.Id },
                        AllowOperationType.Read, currentUserId, _accessSettings.CheckRecursiveDatasetAccess && dataSet is DataSet { IsDirect: true },
                        cToken);

                    if (!resourceAccessChecker.Accessible)
                        return ResponseHelper.ErrorResponse(resourceAccessChecker.Message, StatusCodes.Status403Forbidden);
                }

                if (!isSectionAccessTable)
                {
                    if (sectionAccessDataSetExists)
                    {
                        // Only ColumnAlias is set on these DTOs. The service returns the subset
                        // the user may see, and that subset is matched back by alias.
                        var fieldIds = dataSetFields.Select(x => new DataSetFieldDTO
                        {
                            ColumnAlias = x.ColumnAlias
                        }).ToList();
                        var omitsResponse = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(currentUserId,
                            application.Id, fieldIds, cToken);

                        if (omitsResponse.Status != StatusOperation.Success)
                        {
                            return ResponseHelper.ErrorResponse(omitsResponse.Message);
                        }

                        // For example, with aliases A, B and C, where the service returns A and C,
                        // the list keeps A and C.
                        dataSetFields = dataSetFields
                            .Where(x => omitsResponse.Result.Any(f => f.ColumnAlias == x.ColumnAlias)).ToList();

                        // When every field is omitted, the response carries only the data set
                        // description. It has no Preview and no LastSuccessReload.
                        if (dataSetFields.Count == 0)
                        {
                            return Ok(new ModelTablePreviewResultViewModel
                            {
                                Dataset = new DataSetPreview
                                {
                                    Id = dataSet.Id,
                                    Name = NamingHelper.GetDataSetDisplayName((DataSet)dataSet),
                                    Description = ((DataSet)dataSet).Description,
                                    DataSourceName = dataSet.DataSource?.Name
                                }
                            });
                        }

                        // These are the aliases removed in the step above; in the A, B, C example
                        // with A and C kept, fields becomes [B]. This array is what the preview
                        // query receives as its field list.
                        fields = fieldIds.Select(x => x.ColumnAlias).Except(dataSetFields.Select(x => x.ColumnAlias))
                            .ToArray();
                        // Row restrictions are computed from the narrowed field list, this time
                        // with field ids as well as aliases.
                        var rlsResponse = await _sectionAccessTablesFacade.GetModelPreviewRestrictionsForUserAsync(accessResult.Result,
                            dataSetFields.Select(x => new DataSetFieldDTO { Id = x.Id, ColumnAlias = x.ColumnAlias }).ToList(),
                            currentUserId, application.Id, cToken);

                        // AccessDenied means no row-level rule lets the user see any rows, so it is
                        // treated as access denied rather than as no filtering.
                        if (rlsResponse.Status == SectionAccessResultStatus.AccessDenied)
                        {
                            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                                StatusCodes.Status403Forbidden);
                        }

                        // Any status other than Success or AccessDenied returns the service
                        // message through the default error response.
                        if (rlsResponse.Status != SectionAccessResultStatus.Success)
                        {
                            return ResponseHelper.ErrorResponse(rlsResponse.Message);
                        }

                        dataFilterGroups = rlsResponse.Result.RlsFilters;
                    }
                    else
                    {
                        // Without a section access table, omitted fields come from the
                        // restrictions service by field id rather than by alias.
                        var omitFieldIds = await _restrictionsService.GetOmitFieldsIdsAsync(datasetId, application.ExternalId,
                            cToken);

                        var fieldAliases = new List<string>(dataSetFields.Select(f => f.ColumnAlias));

                        // The full alias list is copied before filtering, so the removed aliases
                        // can be computed afterwards.
                        var fieldsAliasesForExclusion = fieldAliases.ToArray();
                        // For example, fields with ids 1, 2 and 3 and omitted ids {2} leave fields
                        // 1 and 3.
                        dataSetFields = dataSetFields.Where(f => !omitFieldIds.Contains(f.Id)).ToList();

                        if (dataSetFields.Count == 0)
                        {
                            return Ok(new ModelTablePreviewResultViewModel
                            {
                                Dataset = new DataSetPreview
                                {
                                    Id = dataSet.Id,
                                    Name = NamingHelper.GetDataSetDisplayName((DataSet)dataSet),
                                    Description = ((DataSet)dataSet).Description,
                                    DataSourceName = dataSet.DataSource?.Name
                                }
                            });
                        }

                        // This is the same difference as in the section access branch: the aliases
                        // of the omitted fields, for example the alias of field 2.
                        fields = fieldsAliasesForExclusion.Except(dataSetFields.Select(x => x.ColumnAlias)).ToArray();
                        dataFilterGroups =
                            await _restrictionsService.GetApplicationRlsForCurrentUserAsync(application.ExternalId, cToken);
                    }
                }
            }

            // Calendar data sets are refreshed before the query, so the preview reads the calendar
            // after regeneration.
            if (dataSet.Type == EtlTableType.Calendar)
            {
                await _calendarDataSetsService.RefreshCalendarAsync(dataSet.Id, cToken: cToken);
            }

            var queryData = await QueryDataService.GetModelTablePreviewQueryDataAsync(
                dataSet, dataFilterGroups, fields, cToken);

            // This is called on the query result before the rows are copied into Preview.Data.
            queryData.TrimStringValuesByMaxLength();
            // Headers follow the order of the query's columns, not the order of dataSetFields.
            var headers = new List<int>(dataSetFields.Count);

            foreach (var (qFieldName, qFieldAlias) in queryData.FieldData.Select(f => (f.ColumnName, f.ColumnAlias)))
            {
                // A column matches a field if the field's alias equals either the column's name or
                // its alias. The first matching field in the list is used.
                var dataSetField =
                    dataSetFields.Find(f => f.ColumnAlias == qFieldName || f.ColumnAlias == qFieldAlias);

                // Columns with no matching field add no header, so Headers can be shorter than
                // each data row.
                if (dataSetField != null)
                {
                    headers.Add(dataSetField.Id);
                }
            }

            // The section access table gets a localized name and an empty description. Other data
            // sets are cast to DataSet for their display name and description.
            var resultViewModel = new ModelTablePreviewResultViewModel
            {
                Dataset = new DataSetPreview
                {
                    Id = dataSet.Id,
                    Name = isSectionAccessTable
                        ? LocalizerShared["SectionAccessTable"]
                        : NamingHelper.GetDataSetDisplayName((DataSet)dataSet),
                    Description = isSectionAccessTable ? string.Empty : ((DataSet)dataSet).Description,
                    DataSourceName = dataSet.DataSource?.Name,
                    LastSuccessReload = lastSuccessfulDateEnd
                },
                Preview = new Preview
                {
                    Headers = headers,
                    Data = queryData.QueryResult.Select(s => s.Value).ToList()
                }
            };

            return Ok(resultViewModel);
        }
        catch (ClickHouseServerException ex)
        {
            // ClickHouse error 241 returns the server message with 502. Error 60 returns the
            // localized not-loaded message with 500. Every other code returns the server message
            // with 500.
            return ex.ErrorCode switch
            {
                241 => ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status502BadGateway),
                60 => ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotLoadedIntoDataWarehouse"],
                    StatusCodes.Status500InternalServerError),
                _ => ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status500InternalServerError)
            };
        }
        catch (HttpRequestException e)
        {
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status500InternalServerError);
        }
        catch (TokenMissingException e) when (e.Action is SerializationTypes.Enums.ActionReceiveToken.Redirect)
        {
            // Only token exceptions whose action is Redirect are caught here; any other token
            // exception falls through to the general handler and gives 400.
            _logger.LogTrace("Redirect to get TGS for external service.");

            // The callback's inner ampersand is encoded as %26, so application_id stays part of
            // callbackLink. memoryKey stays a separate parameter of the outer URL. After the token
            // is created, the same preview request can be repeated.
            return RedirectPreserveMethod(
                $"/api/v0/create-token-to-external-resource" +
                $"?callbackLink=/api/v0/model-table-preview" +
                $"?dataset_id={datasetId}%26application_id={applicationId}" +
                $"&memoryKey={e.MemoryKey}");
        }
        catch (Exception ex)
        {
            // The exception is attached to the trace events logger before the message is returned
            // with status 400.
            _traceEventsLogger.Exception = ex;
            return ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }
}
