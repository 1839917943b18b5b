/*
 * Resolves or creates the data sources of an imported application, copies dataset parameters
 * (rebuilding calendar datasets that live in the warehouse), and inserts the application's links
 * to data sources, datasets and model relationships. All methods share one ImportDataCollections
 * instance. It carries old-to-new id maps for applications, data sources, datasets and fields,
 * plus the ids of datasets that already exist locally. It also collects ErrorResponses, so a
 * failed item is logged and recorded while the remaining items are still processed. The
 * link-creating methods translate each exported application id twice: first through OldAppIdToNew
 * to an external id, then through a repository map to the internal id.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete.View;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels.Application;
namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationImporter : IApplicationImporter
{
    /// <summary>
    /// Chooses the data source an exported view maps to, trying four cases in order. A read-only
    /// DWH source is matched by its schemas. A read-write DWH source comes from _dwhService. A
    /// local source is used if it already owns one of the view's datasets. Otherwise a renamed copy
    /// is created and saved.
    /// </summary>
    private async Task<DataSource?> GetExistDataSourceAsync(string ownerId,
        ImportDataCollections data,
        CancellationToken cToken,
        DataSourceExportView dataSourceView)
    {
        // A view without datasets yields null before SaveChangeId runs, so no id mapping is
        // recorded for it.
        if (dataSourceView.DataSetViews.Count == 0)
        {
            return null;
        }
        DataSource newDataSource;
        if (dataSourceView.Category == DataSourceCategory.DWH &&
            dataSourceView.AccessDataType == AccessDataType.Read)
        {
            // These entities are built from the view only to compare schemas; they are not added
            // to the context here.
            var importDataSource = dataSourceView.Import(_mapper);
            importDataSource.Parameters = dataSourceView.DataSourceParameters
                .Select(s => s.Import(_mapper))
                .ToList();
            var importDataSets = new List<DataSet>();

            foreach (var dsv in dataSourceView.DataSetViews)
            {
                var dataSet = dsv.Import(_mapper);
                dataSet.Parameters = dsv.ParameterViews
                    .Select(pv => pv.Import(_mapper))
                    .ToList();
                importDataSets.Add(dataSet);
            }
            // Throws EqualsViewNotFoundException when no read-only DWH source contains every
            // imported schema; the exception is not caught in this method.
            newDataSource = await GetEqualsViewAsync(importDataSource, importDataSets);
            newDataSource.DataSets = [];
        }
        else if (dataSourceView.Category == DataSourceCategory.DWH &&
            dataSourceView.AccessDataType == AccessDataType.ReadAndWrite)
        {
            // There is no check for the uniqueness of the name for Dwh
            // because it is predefined and every application will have it
            // specifically the same
            newDataSource = await _dwhService.GetDwhReadAndWriteAsync(cToken);
            newDataSource.DataSets = [];
        }
        else if (dataSourceView.DataSetViews.Exists(ds => data.ExistingDatasetIds.ContainsKey(ds.Id)))
        {
            // Translates exported dataset ids to local ones. For example, view datasets 5 and 9,
            // where only 9 maps to 42, give [42].
            var existentDataSetIds = dataSourceView.DataSetViews
                .Where(ds => data.ExistingDatasetIds.ContainsKey(ds.Id))
                .Select(s => data.ExistingDatasetIds[s.Id])
                .ToArray();

            // Only the first matching dataset is taken, and its data source stands for the whole
            // view; the error message lists every candidate id.
            var existentDataSet = await _db.DataSets
                .Where(e => existentDataSetIds.Contains(e.Id))
                .FirstOrDefaultAsync(cToken)
                ?? throw new NotSupportedException($"Не найден DataSet по id: [{string.Join(", ", existentDataSetIds)}]");
            newDataSource = await _db.DataSources
                .FirstOrDefaultAsync(ds => ds.Id == existentDataSet.DataSourceId, cToken)
                ?? throw new NotSupportedException($"Не найден DataSource по id: {existentDataSet.DataSourceId}");
        }
        else
        {
            // The name is made distinct from data.DataSourceNames by NamingHelper, so the copy
            // does not clash with existing sources.
            var dataSourceName = NamingHelper.GetNameToCopyPreview(dataSourceView.Name,
              data.DataSourceNames.ToArray());
            newDataSource = dataSourceView.Import(_mapper);
            newDataSource.Name = dataSourceName;
            // Only the ConnectionString value is encrypted with _credentialsService; null values
            // of any parameter become empty strings.
            newDataSource.Parameters = dataSourceView.DataSourceParameters.Select(s => new DataSourceParameter()
            {
                Name = s.Name,
                Value = s.Name == "ConnectionString"
                    ? _credentialsService.EncryptCredential(s.Value ?? string.Empty) 
                    : s.Value ?? string.Empty
            }).ToList();

            // The created copy is owned by the importing user, whatever owner it had in the
            // export.
            newDataSource.OwnerId = ownerId;

            // Scheme parameters from the exporting system are not kept. File sources get theirs
            // from _databaseSettings below.
            newDataSource.Parameters = newDataSource.Parameters.Where(p => !string.Equals(p.Name, "DWHSchemeName")
                    && !string.Equals(p.Name, "FileTempTableDWHSchemeName"))
                .ToList();

            // The scheme parameters were stripped just above, so file sources get theirs only from
            // _databaseSettings here.
            if (newDataSource.Category == DataSourceCategory.File)
            {
                newDataSource.AddDatabaseSchemeParameters(_databaseSettings);
            }

            // Saving here assigns the new Id before SaveChangeId records the old-to-new mapping.
            await _db.DataSources.AddAsync(newDataSource, cToken);
            await _db.SaveChangesAsync(cToken);
        }

        // Reached by all four branches, so reused and newly created sources are mapped alike.
        SaveChangeId(data, newDataSource, dataSourceView);

        return newDataSource;
    }

    /// <summary>
    /// Returns a data source from the database that contains datasets corresponding to the given ones.
    /// </summary>
    private async Task<DataSource> GetEqualsViewAsync(DataSource dataSource, List<DataSet> dataSets)
    {
        //получаем список всех схем из импортируемых наборов данных
        var importSchemasList = dataSets
            .Where(dataSet => dataSet.Type != EtlTableType.Calendar)
            .Select(dataSet => dataSet.Parameters
                .First(f => f.Name.Equals("SchemaName", StringComparison.OrdinalIgnoreCase)))
            .Select(parameter => parameter.Value)
            .ToHashSet();

        // Candidates are read-only DWH sources with their parameters loaded; they are checked in
        // the order returned, and the first match wins. Building the schema set above throws
        // InvalidOperationException if a non-calendar dataset has no SchemaName parameter.
        List<DataSource> dataSources = await _db.DataSources.Include(ds => ds.Parameters)
            .Where(DatasourceConditionsHelper.IsReadOnlyDwhExpression)
            .ToListAsync();

        foreach (var view in dataSources)
        {
            // The schema tree is fetched once per candidate, so the cost grows with the number of
            // read-only DWH sources.
            var dwhTreeDto = await _schemaBrowserService.GetSchemaTreeAsync(view);
            var dwhSchemes = dwhTreeDto.Select(s => s.Name).ToList();

            // Intersect returns distinct names and importSchemasList is a set, so equal counts
            // mean every imported schema exists in this view. For example, imported {a, b} matches
            // a view with {a, b, c} (2 == 2) but not one with {a} (1 != 2). Names are compared
            // case-sensitively. If every imported dataset is a calendar, the set is empty and the
            // first candidate matches (0 == 0).
            if (dwhSchemes.Intersect(importSchemasList).Count() == importSchemasList.Count)
            {
                return view;
            }
        }

        throw new EqualsViewNotFoundException("Equals view not found");
    }

    /// <summary>
    /// Сreates data set parameters and adds them to the database based on the data from the exported data source view.
    /// </summary>
    private async Task CreateDataSetParametersAsync(DataSourceExportView dataSourceView,
        ImportDataCollections data,
        CancellationToken cToken)
    {
        // Parameters are created only for datasets that were newly created (mapped in
        // OldDataSetIdToNew and absent from ExistingDatasetIds). Reused datasets keep their
        // existing parameters.
        foreach (var dataSetView in dataSourceView.DataSetViews)
        {
            if (!data.ExistingDatasetIds.TryGetValue(dataSetView.Id, out _) &&
                data.OldDataSetIdToNew.TryGetValue(dataSetView.Id, out var newDataSetId))
            {
                var dataSetParams = dataSetView.ParameterViews
                    .Select(dsp => dsp.Import(_mapper))
                    .ToList();
                foreach (var dataSetParam in dataSetParams)
                {
                    dataSetParam.EtlTableId = newDataSetId;
                }
                // Calendar datasets need their FieldId and DwhSchema parameters rewritten for this
                // system before saving.
                if (dataSetView.Type == EtlTableType.Calendar)
                {
                    // SingleOrDefault throws if a dataset has more than one FieldId parameter.
                    DataSetParameter? fieldIdParam = dataSetParams.SingleOrDefault(p => p.Name == "FieldId");
                    int? sourceDataSetId = null;
                    if (fieldIdParam != null)
                    {
                        // The stored value must be a numeric string, or int.Parse throws. An old
                        // field with no new mapping leaves FieldId null, so no source dataset is
                        // recorded.
                        if (data.OldFieldIdToNew.TryGetValue(int.Parse(fieldIdParam.Value!), out var targetFieldId))
                        {
                            // The target field's dataset becomes the source whose last successful
                            // load info is copied later.
                            DataSetField targetField = await _db.DataSetFields.SingleAsync(f => f.Id == targetFieldId, cToken);
                            sourceDataSetId = targetField.EtlTableId;
                            // Re-reads the field by dataset and ColumnAlias; Single throws if no
                            // field or more than one field matches.
                            DataSetField field = await _db.DataSetFields.SingleAsync(f => f.EtlTableId == targetField.EtlTableId && f.ColumnAlias == targetField.ColumnAlias,
                                cToken);
                            fieldIdParam.Value = field.Id.ToString();
                        }
                        else
                        {
                            fieldIdParam.Value = null;
                        }
                    }

                    // DwhSchema is pointed at the local warehouse schema from settings, replacing
                    // the exported value.
                    var dwhSchemaParam = dataSetParams.SingleOrDefault(p => p.Name == "DwhSchema");
                    if (dwhSchemaParam != null)
                    {
                        dwhSchemaParam.Value = _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                    }

                    // FindAsync returns the tracked dataset if present, otherwise queries the
                    // database; a missing dataset throws ArgumentException.
                    var dataSet = await _db.DataSets.FindAsync(new object[] { newDataSetId }, cToken)
                        ?? throw new ArgumentException($"Новый Набор данных с идентификатором '{newDataSetId}' при экспорте не найден.");
                    // For warehouse-backed datasets the query is rebuilt, data is materialized,
                    // and parameters and meta information are saved right away.
                    if (_dwhService.UseDwh(dataSet))
                    {
                        var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(dataSet);
                        string databaseName = _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                        string query = dataWarehouseHandler.ConstructDataWarehouseBaseQuery(databaseName,
                            dataSet).ToString();
                        // QueryString is replaced by the base query built for the local warehouse
                        // schema; Single throws if the parameter is absent.
                        dataSetParams.Single(p => p.Name == "QueryString").Value = query;

                        // Копируем без примененных преобразований RLSCALC и DYNAMICAL
                        string originalQuery = dataSetParams.Single(p => p.Name == "OriginalQueryString").Value!;
                        // The original query is run and its result is written into the table named
                        // by DwhTableNameHelper, inside the warehouse schema.
                        string tableName = DwhTableNameHelper.GetEtlTableName(dataSet);
                        var queryBuilder = new QueryBuilder(dataWarehouseHandler, originalQuery);
                        QueryResult queryResult = await dataWarehouseHandler.GetDataWarehouseQueryResult(queryBuilder, null, true, cToken);
                        await dataWarehouseHandler.SaveQueryResultToDbAsync(queryResult, databaseName, tableName, cToken);

                        // Parameters are saved here, before SaveMetaInformationAsync runs for the
                        // dataset.
                        await _db.DataSetParameters.AddRangeAsync(dataSetParams, cToken);
                        await _db.SaveChangesAsync(cToken);

                        await _dataSetMetaInformationService.SaveMetaInformationAsync(dataSet.Id, cToken);

                        // Копируем информацию о последней загрузке из Excel файла в копию датасета
                        if (sourceDataSetId != null)
                        {
                            await _dataTransferJobsInfosService.CopyLastSuccessDataTransferInfoAsync(
                                sourceDataSetId.Value,
                                dataSet.Id,
                                cToken
                            );
                        }
                        // Skips the AddRangeAsync below, which would otherwise add the same
                        // parameter entities a second time.
                        continue;
                    }
                }
                // Other parameters are only staged here; the single SaveChangesAsync after the
                // loop persists them together.
                await _db.DataSetParameters.AddRangeAsync(dataSetParams, cToken);
            }
        }

        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Add ApplicationDataSources to DB.
    /// </summary>
    private async Task CreateApplicationDataSourcesAsync(List<ApplicationDataSourceExportView> applicationDataSourceExports,
        ImportDataCollections data)
    {
        // Collect unique external app IDs from the mapping
        var externalAppIds = data.OldAppIdToNew.Values.ToList();

        // Bulk get all internal IDs for the batch
        var externalToInternalMap = await _appRepo.GetExternalToInternalAppIdMapAsync(externalAppIds, true);

        // Create entities for bulk insert
        List<ApplicationDataSource> entitiesToInsert = new();
        // Use a HashSet for tracking duplicate ApplicationId + DataSourceId combinations
        HashSet<(int appId, int dsId)> uniqueKeys = [];

        // A link is created only when the data source, the application and its internal id all
        // resolve; otherwise the export row is skipped without an error.
        foreach (var applicationDataSourceExport in applicationDataSourceExports)
        {
            if (data.OldDataSourceIdToNew.TryGetValue(applicationDataSourceExport.DataSourceId, out var newDsId) &&
                data.OldAppIdToNew.TryGetValue(applicationDataSourceExport.ApplicationId, out var externalAppId) &&
                externalToInternalMap.TryGetValue(externalAppId, out var newAppId))
            {
                // Create a tuple of application ID and data source ID to uniquely identify the combination
                var uniqueKey = (appId: newAppId, dsId: newDsId);

                // Duplicate (application, data source) pairs are dropped. For example, two rows
                // that both resolve to (7, 3) produce one link.
                if (!uniqueKeys.Contains(uniqueKey))
                {
                    // The key is recorded only after the entity is added, so a failed add leaves
                    // the pair free for a later row.
                    try
                    {
                        entitiesToInsert.Add(new()
                        {
                            ApplicationId = newAppId,
                            DataSourceId = newDsId
                        });

                        // Add the unique key to the HashSet to prevent duplicates
                        uniqueKeys.Add(uniqueKey);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorAppImport(ex.ToString());
                        data.ErrorResponses.Add(new(
                            $"Error while import applicationDataSources:ApplicationId {applicationDataSourceExport.ApplicationId}:" +
                            $"DataSourceId {applicationDataSourceExport.DataSourceId}:error {ex.Message}"));
                    }
                }
            }
        }

        // Perform bulk insert if there are entities to insert
        if (entitiesToInsert.Any())
        {
            // All links go in one SaveChangesAsync; a failure records a single error for the whole
            // batch and is not rethrown.
            try
            {
                await _db.ApplicationDataSources.AddRangeAsync(entitiesToInsert);
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new($"Error while bulk insert applicationDataSources on application import: {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Add ApplicationDataSets to DB.
    /// </summary>
    private async Task CreateApplicationDataSetsAsync(List<ApplicationDataSetExportView> applicationDataSetViewsExport,
        ImportDataCollections data)
    {
        // Collect unique external app IDs from the mapping
        var externalAppIds = data.OldAppIdToNew.Values.ToList();

        // Bulk get all internal IDs for the batch
        var externalToInternalMap = await _appRepo.GetExternalToInternalAppIdMapAsync(externalAppIds, true);

        // Each link is saved on its own, so one failure affects only that row. An unmapped dataset
        // is skipped silently, while an unmapped application throws KeyNotFoundException, which is
        // caught and recorded.
        foreach (var applicationDataSetView in applicationDataSetViewsExport)
        {
            try
            {
                if (!data.OldDataSetIdToNew.TryGetValue(applicationDataSetView.DataSetId, out var newDataSetId))
                {
                    continue;
                }
                // X, Y, Height and Width are copied unchanged from the export.
                await _db.ApplicationDataSets.AddAsync(new ApplicationDataSet()
                {
                    ApplicationId = externalToInternalMap[data.OldAppIdToNew[applicationDataSetView.ApplicationId]],
                    DataSetId = newDataSetId,
                    X = applicationDataSetView.X,
                    Y = applicationDataSetView.Y,
                    Height = applicationDataSetView.Height,
                    Width = applicationDataSetView.Width
                });
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new(
                    $"Error while import applicationDataSet:ApplicationId {applicationDataSetView.ApplicationId}:" +
                    $"DataSetId {applicationDataSetView.DataSetId}:error {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Add ModelRelationships to DB.
    /// </summary>
    private async Task CreateModelRelationshipsAsync(List<ModelRelationshipExportView> modelRelationshipViewsExport,
        ImportDataCollections data)
    {
        // Collect unique external app IDs from the mapping
        var externalAppIds = data.OldAppIdToNew.Values.ToList();

        // Bulk get all internal IDs for the batch
        var externalToInternalMap = await _appRepo.GetExternalToInternalAppIdMapAsync(externalAppIds, true);

        foreach (var modelRelationshipView in modelRelationshipViewsExport)
        {
            try
            {
                // The relationship type is looked up by exported application id; a missing entry
                // throws KeyNotFoundException, which is caught and recorded for this row.
                var relationshipType = data.OldAppIdRelationshipTypes[modelRelationshipView.ApplicationId];
                // Raw produces a ModelRelationshipRaw with its mapped type, and Shadow produces a
                // ModelRelationshipShadowPreview. None throws, because relationships exist in the
                // export. Any other value throws NotSupportedException.
                ModelRelationshipBase modelRelationship = relationshipType switch
                {
                    RelationshipTypeUsedInModel.Raw => new ModelRelationshipRaw()
                    {
                        ModelRelationshipType = modelRelationshipView.ModelRelationshipType.MapToModelRelationshipRawType()
                    },
                    RelationshipTypeUsedInModel.Shadow => new ModelRelationshipShadowPreview(),
                    RelationshipTypeUsedInModel.None => throw new InvalidOperationException("Imported application contains relationships, but type used relationships set none."),
                    _ => throw new NotSupportedException($"{relationshipType} - it is an unsupported type for creating a model relationship.")
                };

                modelRelationship.ApplicationId = externalToInternalMap[data.OldAppIdToNew[modelRelationshipView.ApplicationId]];
                // Both field ids must be present in OldFieldIdToNew, or the indexer throws and
                // only this relationship is reported.
                modelRelationship.LeftFieldId = data.OldFieldIdToNew[modelRelationshipView.LeftFieldId];
                modelRelationship.RightFieldId = data.OldFieldIdToNew[modelRelationshipView.RightFieldId];

                // Added through the context itself rather than a specific set, so the concrete
                // subtype chosen above determines the entity type stored.
                await _db.AddAsync(modelRelationship);
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.ErrorAppImport(ex.ToString());
                data.ErrorResponses.Add(new(
                    $"Error while import modelRelationship:ApplicationId {modelRelationshipView.ApplicationId}:" +
                    $"LeftFieldId {modelRelationshipView.LeftFieldId}:" +
                    $"RightFieldId {modelRelationshipView.RightFieldId}:" +
                    $"error {ex.Message}"));
            }
        }
    }
}
