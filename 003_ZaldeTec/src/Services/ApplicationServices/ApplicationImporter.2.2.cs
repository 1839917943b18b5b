/*
 * Recreates the entities of an exported application package inside the database, one import step
 * per method. The steps share one ImportDataCollections object. CreateEmptyApplicationsAsync fills
 * its old-to-new application id and relationship-type maps, and the steps that create application
 * data sources, application data sets and model relationships then read those maps to resolve ids.
 * Data set parameters and transformations are rewritten through the old-to-new data set, field and
 * name maps. The per-item steps catch each item's exception, log it and add an ErrorResponse, so
 * one bad item does not stop the rest. GetEqualsViewAsync separately finds a read-only warehouse
 * data source whose schema tree covers every schema the imported data sets use.
 */
using System.Text.Json;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.Concrete.View;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.DataSetFieldInfos;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Export;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.ApplicationServices.ApplicationCacheLifecycleManager;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.ViewModels.DataSource;
using ErrorResponse = ZaldeTec.Core.Responses.ErrorResponse;
using System.Security.Claims;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums.BICore;
using ZaldeTec.Core.Options.Constructor;
using ZaldeTec.Infrastructure.Constants;
using ZaldeTec.Infrastructure.Helpers.ViewModelConvertors;
using ZaldeTec.Models.DomainModel;
using ZaldeTec.ViewModels.ContextSelector;
using ZaldeTec.Services.ViewModelsServices.Interfaces;
using Microsoft.IdentityModel.Tokens;
using ModelQuery = ZaldeTec.Models.Query.Query;
using System.Linq.Expressions;
using DataSet = ZaldeTec.Models.DataSet;
using Microsoft.Extensions.Configuration;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Services.Configuration.Options;
using Directory = ZaldeTec.Models.Directory;
using DataSource = ZaldeTec.Models.DataSource;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldeTec.Exceptions.Concrete.Application;
using ZaldeTec.ViewModels.Application.ConstructedAppModelViews;
using ZaldeTec.Infrastructure.Helpers.ApplicationBuilding.ModelRelationshipsBuilders;
using ZaldeTec.ViewModels.Charts.TooltipViewModels;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationImporter
{
    /// <summary>
    /// Collects the distinct SchemaName values of the given data sets and requires the export
    /// connection string to point at the warehouse's host and port. It then returns the first
    /// read-only warehouse data source whose schema tree names all of those schemas; otherwise it
    /// throws EqualsViewNotFoundException. Example: import schemas {a, b} and a candidate tree
    /// named [a, b, c] intersect to 2 names, which equals the set size 2, so that candidate is
    /// returned.
    /// </summary>
    private async Task<DataSource> GetEqualsViewAsync(DataSource dataSource,
        List<DataSet> dataSets)
    {
        // Every data set must carry a SchemaName parameter, matched case-insensitively, or First
        // throws. ToHashSet drops repeats, so the count comparison below counts each schema once.
        var importSchemasList = dataSets
                                .Select(dataSet => dataSet
                                                   .Parameters
                                                   .First(f => f.Name.Equals("SchemaName",
                                                              StringComparison.OrdinalIgnoreCase)))
                                .Select(parameter => parameter.Value)
                                .ToHashSet();

        // Unlike SchemaName, this name is matched case-sensitively. A missing ConnectionString
        // parameter makes First throw.
        DataSourceParameter exportConnectionStringParameterValue = dataSource
                                                                  .Parameters
                                                                  .First(p => p.Name.Equals("ConnectionString"));
        var exportHost = exportConnectionStringParameterValue.Value.GetHostValueFromConnectionString();
        var exportPort = exportConnectionStringParameterValue.Value.GetPortValueFromConnectionString();
        var dbContextConnectionString = _databaseSettings.GetDataWarehouseConnectionString();
        // Host and port must both match. The non-short-circuit & evaluates both sides but gives
        // the same result as &&.
        var connectionStringIsEquals = exportHost.Equals(dbContextConnectionString.GetHostValueFromConnectionString())
                                     & exportPort.Equals(dbContextConnectionString.GetPortValueFromConnectionString());
        if (!connectionStringIsEquals)
        {
            throw new EqualsViewNotFoundException("Equals view not found");
        }

        // Candidates are limited by the shared read-only warehouse filter, and their parameters
        // are loaded so the handler can read them.
        var dataSources = await _db.DataSources.Include(ds => ds.Parameters).Where(DatasourceConditionsHelper.IsReadOnlyDwhExpression).ToListAsync();
        
        foreach (var view in dataSources)
        {
            // The handler is picked from the export data source but is asked for each candidate's
            // schema tree.
            var schemaTree = await _dataHandlersService
                                   .GetEtlDatasourceHandler(dataSource)
                                   .GetSchemaTreeAsync(view);
            var selectResult = schemaTree.Select(s => s.Name).ToList();
            // Intersect yields distinct names, so repeated names in the tree cannot inflate the
            // count. If importSchemasList is empty, 0 == 0 holds and the first candidate is
            // returned.
            if (selectResult.Intersect(importSchemasList).Count() == importSchemasList.Count)
            {
                return view;
            }
        }

        // Also reached when no read-only warehouse data source exists at all.
        throw new EqualsViewNotFoundException("Equals view not found");
    }

    /// <summary>
    /// For every exported data set that is not already present, this maps its parameter views to
    /// entities and attaches them to the new data set id. For Field-type data sets it also rewrites
    /// the FieldId parameter and rebuilds the warehouse copy. The parameters are persisted only by
    /// the SaveChangesAsync at the end, so an exception inside the loop leaves the parameters of
    /// this call unsaved.
    /// </summary>
    private async Task CreateDataSetParametersAsync(
        DataSourceExportView dataSourceView,
        ApplicationImporting.ImportDataCollections data,
        CancellationToken cToken
    )
    {
        foreach (var dataSetView in dataSourceView.DataSetViews)
        {
            // Data sets listed in ExistingDatasetIds are skipped entirely, and their existing
            // parameters are left untouched.
            if (!data.ExistingDatasetIds.TryGetValue(dataSetView.Id,
                    out _))
            {
                // The indexer throws KeyNotFoundException if the old data set id has no mapping.
                var newDataSetId = data.OldDataSetIdToNew[dataSetView.Id];
                var dataSetParams = dataSetView.ParameterViews.Select(dsp => dsp
                                                   .Import(_mapper))
                                               .ToList();
                foreach (var dataSetParam in dataSetParams)
                {
                    dataSetParam.EtlTableId = newDataSetId;
                }

                if (dataSetView.Type == EtlTableType.Field)
                {
                    // SingleOrDefault throws if more than one FieldId parameter exists; zero
                    // leaves nothing to rewrite.
                    var fieldIdParam
                        = dataSetParams.SingleOrDefault(p => p.Name == "FieldId");
                    if (fieldIdParam != null)
                    {
                        // The stored value must parse as an int; a null or non-numeric value
                        // throws here.
                        if (data.OldFieldIdToNew.TryGetValue(int.Parse(fieldIdParam.Value),
                                out var targetFieldId))
                        {
                            // The mapped field is loaded for its data set and ColumnAlias. The
                            // field actually stored is the one in that data set with that alias,
                            // and SingleAsync requires exactly one such row.
                            var targetField = await _db
                                                  .DataSetFields
                                                  .SingleAsync(f => f.Id
                                                                     == targetFieldId,
                                                      cToken);
                            var newField = await _db.DataSetFields.SingleAsync(f
                                => f.EtlTableId == targetField.EtlTableId
                                && f.ColumnAlias
                                    == targetField.ColumnAlias,
                                cToken);
                            fieldIdParam.Value = newField.Id.ToString();
                        }
                        else
                        {
                            // A field id with no mapping is cleared rather than left pointing at a
                            // field from the source system.
                            fieldIdParam.Value = null;
                        }
                    }

                    // Throws ArgumentException with the Russian message if the new data set row
                    // cannot be found.
                    var newDataSet = await _db.DataSets.FindAsync(new object[]
                            { newDataSetId }, cToken)
                                   ?? throw new
                                          ArgumentException($"Новый Набор данных с идентификатором " +
                                              $"'{newDataSetId}' при экспорте не найден.");
                    // For warehouse-backed data sets, QueryString is replaced by a base query
                    // built against the configured all-sources schema. The saved
                    // OriginalQueryString is then run, and its result is written to the table
                    // named by DwhTableNameHelper. Both Single calls throw if the parameter is
                    // missing or repeated.
                    if (_dwhService.UseDwh(newDataSet))
                    {
                        var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(newDataSet);
                        var databaseName = _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                        var queryString = dataWarehouseHandler
                                          .ConstructDataWarehouseBaseQuery(databaseName, newDataSet)
                                          .ToString();
                        dataSetParams.Single(p => p.Name == "QueryString").Value =
                            queryString;
                        var originalSqlQuery = dataSetParams.Single(p => p.Name == "OriginalQueryString")
                                                            .Value;
                        var tableName = DwhTableNameHelper.GetEtlTableName(newDataSet);
                        var queryBuilder = new QueryBuilder(dataWarehouseHandler, originalSqlQuery);
                        var result = await dataWarehouseHandler.GetDataWarehouseQueryResult(queryBuilder,
                            handleNulls: true, cToken: cToken);
                        await dataWarehouseHandler.SaveQueryResultToDbAsync(result, databaseName, tableName, cToken);
                    }
                }

                // Only added to the context here; the rows are written by the single save after
                // the loop.
                await _db.DataSetParameters.AddRangeAsync(dataSetParams,
                    cToken);
            }
        }

        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Links imported applications to imported data sources. The application id is resolved in two
    /// hops: the old export id becomes the new external id through OldAppIdToNew, and the
    /// repository map then turns that external id into the internal id. Links whose data source was
    /// not imported are skipped without an error. Each link is saved on its own, so a failure
    /// affects only that link and is logged and reported.
    /// </summary>
    private async Task CreateApplicationDataSourcesAsync(List<ApplicationDataSourceExportView>
            applicationDataSourceExports,
        ApplicationImporting.ImportDataCollections data)
    {
        var externalAppIds = data.OldAppIdToNew.Values.ToList();
        // The external-to-internal map is fetched once for all imported applications rather than
        // once per link.
        var externalToInternalAppIdMap = await _appRepo.GetExternalToInternalAppIdMapAsync(externalAppIds);
        foreach (var applicationDataSourceView in applicationDataSourceExports)
        {
            if (!data.OldDataSourceIdToNew.TryGetValue(applicationDataSourceView.DataSourceId,
                    out var newDataSourceId))
            {
                continue;
            }

            try
            {
                // If the application was not imported, either indexer throws KeyNotFoundException,
                // which the catch below reports for this link.
                var newAppDataSource = new ApplicationDataSource
                {
                    ApplicationId = externalToInternalAppIdMap[data.OldAppIdToNew[applicationDataSourceView.ApplicationId]],
                    DataSourceId = newDataSourceId,
                };
                await _db.ApplicationDataSources.AddAsync(newAppDataSource);
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new ErrorResponse(message:
                    $"Error while import applicationDataSources:ApplicationId {applicationDataSourceView.ApplicationId}:" +
                    $"DataSourceId {applicationDataSourceView.DataSourceId}:error {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Uses the same two-hop application id resolution as the data source links and copies the
    /// layout values X, Y, Height and Width. A data set without a mapping is skipped silently;
    /// continue still moves to the next item from inside the try.
    /// </summary>
    private async Task CreateApplicationDataSetsAsync(List<ApplicationDataSetExportView>
            applicationDataSetViewsExport,
        ApplicationImporting.ImportDataCollections data)
    {
        var externalAppIds = data.OldAppIdToNew.Values.ToList();
        var externalToInternalAppIdMap = await _appRepo.GetExternalToInternalAppIdMapAsync(externalAppIds);
        foreach (var applicationDataSetView in applicationDataSetViewsExport)
        {
            try
            {
                if (!data.OldDataSetIdToNew.TryGetValue(applicationDataSetView.DataSetId,
                        out var newDataSetId))
                {
                    continue;
                }
                var applicationDataSet = new ApplicationDataSet
                {
                    ApplicationId =
                        externalToInternalAppIdMap[data.OldAppIdToNew[applicationDataSetView.ApplicationId]],
                    DataSetId = newDataSetId,
                    X = applicationDataSetView.X,
                    Y = applicationDataSetView.Y,
                    Height = applicationDataSetView.Height,
                    Width = applicationDataSetView.Width
                };
                await _db.ApplicationDataSets.AddAsync(applicationDataSet);
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new ErrorResponse(message:
                    $"Error while import applicationDataSet:ApplicationId {applicationDataSetView.ApplicationId}:" +
                    $"DataSetId {applicationDataSetView.DataSetId}:error {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Recreates model relationships. The concrete type comes from the relationship type recorded
    /// for the application by CreateEmptyApplicationsAsync: Raw yields a ModelRelationshipRaw with
    /// a mapped relationship type, Preview yields a shadow preview, and None or any other value
    /// throws. Both field ids must be present in OldFieldIdToNew. Every failure is caught per
    /// relationship and reported.
    /// </summary>
    private async Task CreateModelRelationshipsAsync(List<ModelRelationshipExportView>
            modelRelationshipViewsExport,
        ApplicationImporting.ImportDataCollections data)
    {
        var externalAppIds = data.OldAppIdToNew.Values.ToList();
        var externalToInternalAppIdMap = await _appRepo.GetExternalToInternalAppIdMapAsync(externalAppIds);
        foreach (var modelRelationshipView in modelRelationshipViewsExport)
        {
            try
            {
                // Throws KeyNotFoundException when the application was never recorded, for example
                // because its own import failed earlier.
                var typeUsedInModel = data.OldAppIdRelationshipTypes[modelRelationshipView.ApplicationId];
                var modelRelationship = typeUsedInModel switch
                {
                    RelationshipTypeUsedInModel.Raw => (ModelRelationshipBase)new
                        ModelRelationshipRaw()
                        {
                            ModelRelationshipType = BasicApplicationMapper.MapToModelRelationshipRawType(modelRelationshipView.ModelRelationshipType)
                        },
                    RelationshipTypeUsedInModel.Preview => new ModelRelationshipShadowPreview(),
                    RelationshipTypeUsedInModel.None => throw new InvalidOperationException("Imported application contains relationships, but type used relationships set none."),
                    _ => throw new NotSupportedException($"{typeUsedInModel} - it is an unsupported type for creating a model relationship.")
                };
                modelRelationship.ApplicationId =
                    externalToInternalAppIdMap[data.OldAppIdToNew[modelRelationshipView.ApplicationId]];
                modelRelationship.LeftFieldId = data.OldFieldIdToNew[modelRelationshipView.LeftFieldId];
                modelRelationship.RightFieldId = data.OldFieldIdToNew[modelRelationshipView.RightFieldId];
                
                // Added through the context itself because the concrete entity type varies with
                // the switch above.
                await _db.AddAsync(modelRelationship);
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new
                    ErrorResponse(message:
                    $"Error while import modelRelationship:ApplicationId {modelRelationshipView.ApplicationId}:" +
                    $"LeftFieldId {modelRelationshipView.LeftFieldId}:" +
                    $"RightFieldId {modelRelationshipView.RightFieldId}:" +
                    $"error {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Функция обновляет DataSetTransformations в наборах данных по идентификаторам из данных импорта.
    /// </summary>
    private async Task UpdateDataSetTransformationsAsync(DataSourceExportView dataSourceView,
        ApplicationImporting.ImportDataCollections data)
    {
        // The old data set ids from the export drive the lookups below.
        var oldDataSetsIds = dataSourceView.DataSetViews.Select(ds => ds.Id).ToArray();
        // Выполняем запрос, только если в источнике есть наборы данных.
        if (oldDataSetsIds.Length == 0)
        {
            return;
        }

        // Loads the new data source with its data sets and their transformations so the changes
        // below are tracked. FirstAsync throws if no row matches, and the indexer throws if the
        // data source has no mapping.
        var datasource = await _db
                               .DataSources
                               .Include(ds => ds.DataSets)
                               .ThenInclude(dataSet => dataSet
                                   .DataSetTransformations)
                               .FirstAsync(f => f.Id
                                   == data.OldDataSourceIdToNew[dataSourceView.Id]);
        foreach (var oldDataSetId in oldDataSetsIds)
            {
                // An old id with no mapping, or one not found among the new data source's data
                // sets, leaves dataSet null and is skipped.
                DataSet? dataSet = null;
                    if (data.OldDataSetIdToNew.TryGetValue(oldDataSetId
                        , out var newDataSetId))
                    {
                        dataSet = datasource.DataSets.FirstOrDefault(ds => ds.Id == newDataSetId);
                    }
                
                if (dataSet is { DataSetTransformations: not null })
                {
                    foreach (var match in dataSet.DataSetTransformations)
                    {
                        if (match.TransformationTyped is null)
                        {
                            continue;
                        }

                        // Обновление идентификаторов в зависимости от типа трансформации
                        if (match.TransformationTyped.TargetDataSetId.HasValue)
                        {
                            // A target id with no mapping is kept as it is; the name and
                            // column-set replacements below follow the same rule.
                            if (data.OldDataSetIdToNew.TryGetValue(match.TransformationTyped.TargetDataSetId.Value,
                                    out var newDatasetId))
                            {
                                match.TransformationTyped.TargetDataSetId = newDatasetId;
                            }
                        }
                        
                        // Замена имен наборов данных.
                        if (!match.TransformationTyped.TargetDataSetName.IsNullOrEmpty() &&
                            data.OldDataSetNameToNew.TryGetValue(match.TransformationTyped.TargetDataSetName,
                                out var newDataSetName))
                        {
                            match.TransformationTyped.TargetDataSetName = newDataSetName;
                        }
                        // Замена идентификаторов наборов полей.
                        if (match.TransformationTyped.TargetDataColumnSetId.HasValue)
                        {
                            // Column-set ids are resolved through the field map, not the data set
                            // map.
                            if (data.OldFieldIdToNew.TryGetValue(match.TransformationTyped.TargetDataColumnSetId.Value, out var newDataColumnSetId))
                            {
                                match.TransformationTyped.TargetDataColumnSetId = newDataColumnSetId;
                            }
                        }

                        // Marks each transformation as modified so the rewritten
                        // TransformationTyped values are written by the single save after the
                        // loops.
                        _db.Update(match);
                    }
                }
            }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Copies exported image files through the files service and saves the context. Any failure
    /// becomes an error response instead of aborting the import.
    /// </summary>
    private async Task SaveImagesAsync(string fileName, ApplicationImporting.ImportDataCollections data)
    {
        try
        {
            await _filesService.SaveImagesFromExport(fileName, data.ImagesPaths);
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            data.ErrorResponses.Add(new ErrorResponse("Error while import image file:" +
                                                    $"{ex.Message}"));
            _logger.ErrorAppImport(ex.ToString());
        }
    }

    /// <summary>
    /// Creates one application row per export view. Each application is placed in its requested
    /// directory, renamed against the names already there and pointed at its data source. It then
    /// records the id maps that the later steps depend on. Each application is saved separately;
    /// one that fails is logged and left out of the maps, so later steps referring to it report
    /// their own errors.
    /// </summary>
    private async Task<List<Application>> CreateEmptyApplicationsAsync(
        IList<AppImportInfo> applications,
        List<ApplicationExportView> applicationViews,
        string? ownerId,
        ApplicationImporting.ImportDataCollections data,
        CancellationToken cToken
    )
    {
        var resultEmptyApplications = new List<Application>();
        foreach (var applicationView in applicationViews)
        {
            try
            {
                var newApp = applicationView.Import(_mapper);
                await SetViewSettingsInApplicationAsync(newApp, applicationView.ViewSettings,  cToken);
                // First throws if no AppImportInfo has a matching Id; the exception is caught and
                // reported for this application.
                newApp.DirectoryId = applications.First(f => f.Id == applicationView.Id).DirectoryId;
                newApp.OwnerId = ownerId;
                var dir = await _db.Directories
                                   .Include(x => x.Applications)
                                   .FirstAsync(x => x.Id == newApp.DirectoryId,
                                        cToken);
                // Passes the names of all applications already in the target directory to
                // NamingHelper to derive the stored name.
                newApp.Name = NamingHelper.GetNameToCopyPreview(newApp.Name,
                    dir
                        .Applications
                        .Select(app => app.Name)
                        .ToArray());

                // A mapped imported data source takes precedence: for example, export id 5 mapped
                // to 42 gives 42. A value of -1 selects the warehouse read-and-write data source.
                // Any other unmapped id leaves whatever Import set.
                if (applicationView.DatasourceId != null
                    && data.OldDataSourceIdToNew.TryGetValue((int)
                                                                 applicationView.DatasourceId,
                                                             out var newDataSourceId))
                {
                    newApp.DatasourceId = newDataSourceId;
                }
                else if (applicationView.DatasourceId == -1)
                {
                    newApp.DatasourceId = (await _dwhService.GetDwhReadAndWriteAsync(cToken)).Id;
                }
                
                // Dashboards are passed through the dashboard service's RemoveJsItemsIfDisable
                // before the first save.
                newApp.Dashboards?.ForEach(_dashboardService.RemoveJsItemsIfDisable);
                await _db.Applications.AddAsync(newApp, cToken);
                await _db.SaveChangesAsync(cToken);

                // Stores the new ExternalId, not Id. The later steps convert it back to the
                // internal id through the repository map.
                data.OldAppIdToNew.Add(applicationView.Id, newApp.ExternalId);
                data.OldAppIdRelationshipTypes.Add(applicationView.Id, applicationView.RelationshipsType);
                data.NewApplicationIds.Add(newApp.Id.ToString());
                data.NewApplicationNames.Add(newApp.Name);
                resultEmptyApplications.Add(newApp);
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new ErrorResponse("Error while import Application " +
                                                          $"{applicationView.Name}:" +
                                                          $"{ex.Message}"));
            }
        }

        return resultEmptyApplications;
    }

    /// <summary>
    /// A null settings view leaves the application's settings untouched. Otherwise the view is
    /// mapped, and if its selected theme does not exist, the single default theme is used instead.
    /// SingleAsync throws if there are zero or several default themes.
    /// </summary>
    private async Task SetViewSettingsInApplicationAsync(Application application,
        ApplicationViewSettingsExportView? settingsExportView,
        CancellationToken cToken)
    {
        if (settingsExportView is null)
        {
            return;
        }

        var viewSettings = await _appMapper.MapToApplicationViewSettingsAsync(settingsExportView, cToken);

        if (!await _db.Themes.AnyAsync(t => t.Id == viewSettings.SelectedThemeId, cToken))
        {
            viewSettings.SelectedThemeId = (await _db.Themes.SingleAsync(t => t.IsDefault, cToken)).Id;
        }

        application.ViewSettings = viewSettings;
    }
}
