/*
 * Part of the application importer: it turns exported application and data source views into new
 * database rows and fixes up the references between them, and it builds a preview of an import
 * file before anything is written. One ImportDataCollections instance is shared by every step of a
 * single import; it carries old-to-new id and name maps, the new ids and names for auditing, and
 * collected errors. ImportApplicationAsync runs the steps in order. It creates the applications
 * and records their new ids, sets categories from those ids, and then imports or matches data
 * sources. After that it remaps calculations and dataset transformations, saves images in cloud
 * mode, and writes audit records. ImportPreviewAsync writes nothing; it matches the file's dataset
 * names against existing non-App datasets.
 */
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Formulas;
using ZaldeTec.Formulas.Exceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Exceptions;

public sealed partial class ApplicationImporter : IApplicationImporter
{
    #region Private Methods

    private async Task UpdateDataSetTransformationsAsync(DataSourceExportView dataSourceView, ImportDataCollections data)
    {
        // Nothing to remap when the exported data source has no datasets, so the database query
        // below is skipped.
        var oldDataSetsIds = dataSourceView.DataSetViews.Select(ds => ds.Id).ToArray();
        if (!oldDataSetsIds.Any()) return;
        // The data source is looked up through the old-to-new map. The indexer throws if the
        // exported data source id was never mapped, and FirstAsync throws if no row has that new
        // id.
        var dataSource = await _db.DataSources
            .Include(ds => ds.DataSets)
            .ThenInclude(dataSet => dataSet.DataSetTransformations)
            .FirstAsync(f => f.Id == data.OldDataSourceIdToNew[dataSourceView.Id]);

        foreach (var oldDataSetId in oldDataSetsIds)
        {
            DataSet? dataSet = null;

            // Datasets with no new id in the map are skipped, so their transformations keep the
            // ids they were saved with.
            if (data.OldDataSetIdToNew.TryGetValue(oldDataSetId, out var newDataSetId))
            {
                dataSet = dataSource.DataSets.FirstOrDefault(ds => ds.Id == newDataSetId);
            }

            if (dataSet?.DataSetTransformations is not null)
            {
                foreach (var transformation in dataSet.DataSetTransformations)
                {
                    if (transformation.TransformationTyped is not null)
                    {
                        // Each target reference is rewritten only when the old value has an entry
                        // in the matching map. An id or name with no mapping is left as it is.
                        if (transformation.TransformationTyped.TargetDataSetId.HasValue)
                        {
                            if (data.OldDataSetIdToNew.TryGetValue(transformation.TransformationTyped.TargetDataSetId.Value, out var targetDataSetId))
                            {
                                transformation.TransformationTyped.TargetDataSetId = targetDataSetId;
                            }
                        }

                        if (!transformation.TransformationTyped.TargetDataSetName.IsNullOrEmpty() && data.OldDataSetNameToNew.TryGetValue(transformation.TransformationTyped.TargetDataSetName, out var newTargetName))
                        {
                            transformation.TransformationTyped.TargetDataSetName = newTargetName;
                        }

                        // TargetDataColumnSetId is remapped through the field map, not the dataset
                        // map, because it points at a column.
                        if (transformation.TransformationTyped.TargetDataColumnSetId.HasValue)
                        {
                            if (data.OldFieldIdToNew.TryGetValue(transformation.TransformationTyped.TargetDataColumnSetId.Value, out var targetColumnFieldId))
                            {
                                transformation.TransformationTyped.TargetDataColumnSetId = targetColumnFieldId;
                            }
                        }

                        // Update marks the transformation as modified, so the edits to
                        // TransformationTyped are written even when no target was remapped.
                        _db.Update(transformation);
                    }
                }
            }
        }

        // A single save covers every transformation of this data source.
        await _db.SaveChangesAsync();
    }

    private async Task SaveImagesAsync(string filePath, ImportDataCollections data)
    {
        // Failures here do not stop the import. The message goes into ErrorResponses and the full
        // exception is logged, so the caller still gets a result.
        try
        {
            await _filesService.SaveImagesFromExportAsync(filePath, data.ImagesPaths);
            await _db.SaveChangesAsync();
        }
        catch (Exception e)
        {
            data.ErrorResponses.Add(new ErrorResponse($"Error while import image file:{e.Message}"));
            _logger.ErrorAppImport(e.ToString());
        }
    }

    /// <summary>
    /// Creates and saves one Application per export view and records each one's new ExternalId in
    /// the shared maps. Each view has its own try/catch, so one failed application is reported in
    /// ErrorResponses and the loop goes on. Only the applications that were saved are returned.
    /// </summary>
    private async Task<List<Application>> CreateEmptyApplicationsAsync(
        IList<AppImportInfo> applications,
        List<ApplicationExportView> applicationViews,
        string ownerId,
        ImportDataCollections data,
        CancellationToken cToken)
    {
        List<Application> resultEmptyApplications = new();
        foreach (var applicationView in applicationViews)
        {
            try
            {
                Application newApp = applicationView.Import(_mapper);
                await SetViewSettingsInApplicationAsync(newApp, applicationView.ViewSettings, cToken);

                // First throws when the request has no AppImportInfo with this view's id. The
                // catch below turns that into an error for this application.
                newApp.DirectoryId = applications.First(f => f.Id == applicationView.Id).DirectoryId;
                newApp.OwnerId = ownerId;

                var directory = await _db.Directories.Include(x => x.Applications).FirstAsync(x => x.Id == newApp.DirectoryId, cToken);
                // The final name comes from NamingHelper, using the imported name and the names of
                // every application already in the target directory.
                newApp.Name = NamingHelper.GetNameToCopyPreview(newApp.Name, directory.Applications.Select(app => app.Name).ToArray());

                // A data source id that was remapped earlier in this import wins. Otherwise an id
                // of -1 takes the id returned by GetDwhReadAndWriteAsync. Any other id stays as
                // the mapper set it.
                if (applicationView.DatasourceId.HasValue
                    && data.OldDataSourceIdToNew.TryGetValue(applicationView.DatasourceId.Value, out var newDsId))
                {
                    newApp.DatasourceId = newDsId;
                }
                else if (applicationView.DatasourceId == -1)
                {
                    newApp.DatasourceId =( await _dwhService.GetDwhReadAndWriteAsync(cToken)).Id;
                }

                newApp.Dashboards?.ForEach(_dashboardService.RemoveJsItemsIfDisable);

                // The application is saved straight away, before its ExternalId is put into the
                // maps and the returned list.
                await _db.Applications.AddAsync(newApp, cToken);
                await _db.SaveChangesAsync(cToken);

                // TryAdd keeps the first mapping if two views share an old id, so a duplicate does
                // not throw.
                data.OldAppIdToNew.TryAdd(applicationView.Id, newApp.ExternalId);
                data.OldAppIdRelationshipTypes.TryAdd(applicationView.Id, applicationView.RelationshipsType);

                data.NewApplicationIds.Add(newApp.ExternalId.ToString());
                data.NewApplicationNames.Add(newApp.Name);

                resultEmptyApplications.Add(newApp);
            }
            catch (Exception e)
            {
                _logger.ErrorAppImport(e.ToString());
                data.ErrorResponses.Add(new ErrorResponse($"Error while import Application {applicationView.Name}:{e.Message}"));
            }
        }

        return resultEmptyApplications;
    }

    /// <summary>
    /// A null settings view leaves the imported application's view settings untouched.
    /// </summary>
    private async Task SetViewSettingsInApplicationAsync(
        Application application,
        ApplicationViewSettingsExportView? settingsExportView,
        CancellationToken cToken)
    {
        if (settingsExportView is not null)
        {
            var newViewSettings  = await _appConverter.ConvertToApplicationViewSettingsAsync(settingsExportView, cToken);
            // If the exported theme id does not exist in this database, the default theme is used.
            // SingleAsync throws unless exactly one theme is marked as default.
            if (!await _db.Themes.AnyAsync(t => t.Id == newViewSettings.SelectedThemeId, cToken))
                newViewSettings.SelectedThemeId = (await _db.Themes.SingleAsync(t => t.IsDefault, cToken)).Id;
            application.ViewSettings = newViewSettings;
       }
    }

    /// <summary>
    /// The order matters. Calculations are imported per new application first. Dataset
    /// transformations are remapped only when the file carried data source views. Images are saved
    /// only in cloud mode. The audit records are written last, from the names and ids collected
    /// along the way.
    /// </summary>
    private async Task UpdateRelatedFieldsAsync(
        List<Application> srcEmptyApps,
        List<ApplicationExportView> applicationViews,
        List<DataSourceExportView> dataSourceViews,
        string ownerId,
        bool needDataSourceExport,
        string filePath,
        ImportDataCollections data,
        CancellationToken cToken)
    {
        foreach (var app in srcEmptyApps)
        {
            await ImportApplicationsCalculations(app, data, cToken);
        }
        
        if (needDataSourceExport)
        {
            foreach (var targetDataSource in dataSourceViews)
            {
                await UpdateDataSetTransformationsAsync(targetDataSource, data);
            }
        }
        
        if (AppStateHelper.PlatformMode == PlatformMode.Cloud)
        {
            await SaveImagesAsync(filePath, data);
        }
        
        await LogImportOperationAsync(data, needDataSourceExport);
    }

    /// <summary>
    /// Returns the formula with the dataset name replaced, or an empty string when the expression
    /// has no formula text.
    /// </summary>
    private string ReplaceDataSetNameInFormula(
        string oldName,
        string newName,
        ExpressionExportView   expressionReferenceExpression,
        ref INameReplacerInFormulaAbstractFactory nameReplacerByRegexFactory,
        ref INameReplacerInFormulaAbstractFactory nameReplacerByTreeFactory,
        bool throwExceptions = false)
    {
        if (expressionReferenceExpression.FormulaText.IsNullOrEmptyString())
        {
            return string.Empty;
        }
        
        var newFormula = expressionReferenceExpression.FormulaText!;
        // IsSqlMode decides which of the two factories is used. Both factories are passed by ref,
        // so any factory the helper assigns stays in the caller's variables for later calls.
        var nameReplacerFactory = NameReplacerInFormulaFactoryHelper.ResolveFactoryBySqlMode(
            expressionReferenceExpression.IsSqlMode,
            ref nameReplacerByRegexFactory, 
            ref nameReplacerByTreeFactory);

        var nameReplacer = nameReplacerFactory.CreateDataSetNameReplacer(newFormula);
        try
        {
            nameReplacer.ReplaceNameInFormula(oldName, newName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            if (throwExceptions) throw;
        }
        
        return nameReplacer.Formula;
    }

    /// <summary>
    /// Only Filter-type bookmark views are imported. They are keyed by their old bookmark id so
    /// callers can look up the new entity, and none of them are saved here. Dictionary.Add throws
    /// if two views share an id.
    /// </summary>
    private Dictionary<int, FilterBookmark> CreateNewBookmarks(
        IEnumerable<FilterBookmarkExportView> bookmarksViews,
        string ownerId,
        int appId,
        int? dashboardId)
    {
        var filterBookmarks = new Dictionary<int, FilterBookmark>();
        foreach (var bookmarkView in bookmarksViews.Where(b => b.Type == DirectoryType.Filter))
        {
            var newAppFilterBookmark = bookmarkView.Import(_mapper);
            newAppFilterBookmark.OwnerId = ownerId;
            newAppFilterBookmark.ApplicationId = appId;
            newAppFilterBookmark.DashboardId = dashboardId;
            filterBookmarks.Add(bookmarkView.Id, newAppFilterBookmark);
        }

        return filterBookmarks;
    }
    
    /// <summary>
    /// Returns the id of an expression already referenced by this application with the same title
    /// and variable flag, or null when there is none. Callers can use it to reuse an existing
    /// expression.
    /// </summary>
    private async Task<int?> CheckDuplicateExpressionAsync(
        ExpressionApplicationReferenceExportView expressionReference,
        int appId,
        CancellationToken cToken)
    {
        ExpressionApplicationReference? expressionApplicationReference =
            await _db.ExpressionApplicationReferences
                .Include(p => p.Expression)
                .FirstOrDefaultAsync(x =>
                        x.Expression.Title == expressionReference.Expression.Title
                        && x.IsVariable == expressionReference.IsVariable
                        && x.ApplicationId == appId,
                    cToken);

        return expressionApplicationReference?.ExpressionId;
    }

    /// <summary>
    /// An application audit record is always written, even when no application was created, in
    /// which case the name and id lists are empty strings. Data source and dataset records are
    /// added only when this import created at least one of them.
    /// </summary>
    private async Task LogImportOperationAsync(ImportDataCollections dataCollection, bool needDataSourceExport)
    {
        List<ChangedParameterRecord> parameters = new()
        {
            new ChangedParameterRecord { ParameterName = "ApplicationNames", Value = string.Join(", ", dataCollection.NewApplicationNames) },
            new ChangedParameterRecord { ParameterName = "NeedDataSourceExport", Value = needDataSourceExport.ToString() },
        };

        await _auditService.AddSecurityAuditRecordAsync(
            action: SecurityLoggableAction.ApplicationsImported,
            importanceLevel: ImportanceLevel.Info,
            operationObject: "Application",
            operationObjectName: string.Join(", ", dataCollection.NewApplicationNames),
            operationObjectAddress: string.Join(", ", dataCollection.NewApplicationIds),
            changedParametersData: parameters,
            operationResult: "Success",
            message: "Applications was imported");

        if (dataCollection.NewDataSourceIds.Count > 0)
        {
            var dsParameters = new List<ChangedParameterRecord>
            {
                new ChangedParameterRecord { ParameterName = "DataSourceNames", Value = string.Join(", ", dataCollection.NewDataSourceNames) }
            };

            await _auditService.AddSecurityAuditRecordAsync(
                action: SecurityLoggableAction.DataSourcesImported,
                importanceLevel: ImportanceLevel.Info,
                operationObject: "DataSource",
                operationObjectName: string.Join(", ", dataCollection.NewDataSourceNames),
                operationObjectAddress: string.Join(", ", dataCollection.NewDataSourceIds),
                changedParametersData: dsParameters,
                operationResult: "Success",
                message: "Data connections was imported");
        }

        if (dataCollection.NewDataSetIds.Count > 0)
        {
            var dsParameters = new List<ChangedParameterRecord>
            {
                new ChangedParameterRecord { ParameterName = "DataSetNames", Value = string.Join(", ", dataCollection.NewDataSetNames) }
            };

            await _auditService.AddSecurityAuditRecordAsync(
                action: SecurityLoggableAction.DataSetsImported,
                importanceLevel: ImportanceLevel.Info,
                operationObject: "DataSet",
                operationObjectName: string.Join(", ", dataCollection.NewDataSetNames),
                operationObjectAddress: string.Join(", ", dataCollection.NewDataSetIds),
                changedParametersData: dsParameters,
                operationResult: "Success",
                message: "Datasets was imported");
        }

        // Marks the end of the import in the log once all audit records are written.
        _logger.EndAppImport();
    }

    
    #endregion

    /// <summary>
    /// Builds the preview for an import file without changing the database. First throws when the
    /// file has no application views. Every dataset view in the file is collected so its name can
    /// be checked for an existing dataset. Only datasets that belong to an exported data source
    /// become preview rows.
    /// </summary>
    public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
        string fileName,
        ApplicationsExportViewModel applicationsExportView,
        CancellationToken cToken)
    {
        var applicationExport = applicationsExportView.ApplicationViews.First();

        var neededReferencesToImport = new List<DataSetExportView>();
        var previewDataSets = new List<(DataSourceExportView DataSource, DataSetExportView DataSet)>();
        // Dataset views owned by applications are added only for the name lookup; they do not
        // become preview rows.
        neededReferencesToImport.AddRange(applicationsExportView.ApplicationViews.SelectMany(av => av.DataSetViews));

        bool needDataSourceExport = applicationsExportView.DataSourceViews is not null;
        if (needDataSourceExport)
        {
            foreach (var dataSourceView in applicationsExportView.DataSourceViews!)
            {
                // This is set once per exported data source, so with several data sources the
                // preview application keeps the id of the last one.
                applicationExport.DatasourceId = dataSourceView.Id;
                
                foreach (var dataSetView in dataSourceView.DataSetViews)
                {
                    neededReferencesToImport.Add(dataSetView);
                    previewDataSets.Add((dataSourceView, dataSetView));
                    
                    // For each column's related dataset names, the matching expression relations
                    // of the data source are found by expression id and column id.
                    foreach (var fieldView in dataSetView.ColumnSetViewsAll)
                    {
                        foreach (var relateEdRelatedDataSetNames in fieldView.EtlColumn.RelatedDataSetNames)
                        {
                            var expressionRelations = dataSourceView.ExpressionsRelations
                                .Where(
                                    s =>
                                        s.ExpressionId == relateEdRelatedDataSetNames.ExpressionId &&
                                        s.ColumnId == relateEdRelatedDataSetNames.ColumnId);

                            foreach (var expressionRelation in expressionRelations)
                            {
                                // These casts assume the relational export types, and an
                                // InvalidCastException is thrown otherwise. The dataset found by
                                // the relation's DataSetId is only added to the lookup when it is
                                // not null.
                                var dataSet = (await ((ApplicationsExportViewModel.AppsRelationalExportView)dataSourceView.DataSetViews)
                                   .TryGetDataSourceDataSetAndFormulaViewFromAppsRelationById(expressionRelation.DataSetId))
                                   .ExpressionAppDataSetViewFromRelationsView;
                                
                                ((ApplicationsExportViewModel.RelationalDataSetExportView)dataSetView)
                                   .ExpressionAppDataSetViewFromRelationsView
                                   .ColumnsViewsModel
                                   .ExpressionColumns
                                   .Add((RelationalExpressionColumnExportView)expressionRelation.Column);

                                neededReferencesToImport.Add(((ApplicationsExportViewModel.RelationalDataSetExportView)dataSetView)
                                   .ExpressionAppDataSetViewFromRelationsView);

                                if (dataSet is not null)
                                {
                                    neededReferencesToImport.Add(dataSet);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Existing datasets are matched by name only. Each name appears at most once in the
        // result.
        var existingDataSet = await GetDataSetsByNamesAsync(neededReferencesToImport.Select(d => d.Name).ToArray(), cToken);

        if (existingDataSet.IsFailed)
        {
            return OperationResult.Failed<ApplicationImportPreviewResponseModel>(existingDataSet.Error);
        }

        // GetValueOrDefault yields null when no existing dataset has this name, so the preview row
        // has no existing match.
        var previewItems = previewDataSets
            .Select(p => new ImportPreviewDataSetDto(
                existingDataSet.Value.GetValueOrDefault(p.DataSet.Name),
                p.DataSource,
                p.DataSet))
            .ToList();

        return GenerateImportPreviewResult(previewItems, applicationExport, fileName);
    }

    /// <summary>
    /// Runs one query per distinct name and keeps the first non-App dataset with that name, with
    /// its data source loaded. Entities are not tracked because they are only read for the preview.
    /// Names with no match are left out, and this method always returns Success.
    /// </summary>
    private async Task<IOperationResult<Dictionary<string, DataSet>>> GetDataSetsByNamesAsync(string[] names, CancellationToken cToken = default)
    {
    
        var result = new Dictionary<string, DataSet>();
        var dataSetQuery = _db.DataSets
            .Include(ds => ds.DataSource)
            .AsQueryable()
            .AsNoTracking();

        foreach (var name in names.Distinct())
        {
            var concreteDataSetQuery = dataSetQuery
                .Where(ds => ds.DataSetType != DataSetType.App)
                .Where(ds => ds.Name == name);

            var dataSet = await concreteDataSetQuery.FirstOrDefaultAsync(cToken);

            if (dataSet is not null)
            {
                result.Add(name, dataSet);
            }
        }

        return OperationResult.Success(result);
    }
    
    private IOperationResult<ApplicationImportPreviewResponseModel> GenerateImportPreviewResult(
        IList<ImportPreviewDataSetDto> existingDataSet,
        ApplicationExportView applicationExport,
        string fileName)
    {
        var datasets = new List<ApplicationImportPreviewDatasetModel>();

        foreach (var previewDataSet in existingDataSet)
        {
            // The deconstructed ds is the existing dataset, or null. dataSource and dataSet come
            // from the import file.
            var (ds, dataSource, dataSet) = previewDataSet;
            var isValidExistingDataSet = previewDataSet.IsValidExistingDataSet;

            datasets.Add(new ApplicationImportPreviewDatasetModel(
                Id: dataSet.Id,
                Name: dataSet.Name,
                IsDirect: dataSet.IsDirect,
                DataSourceId: dataSource.Id,
                DataSourceName: dataSource.Name,
                ExistentDatasetId: isValidExistingDataSet ? ds?.Id : null,
                ExistentDatasetName: isValidExistingDataSet ? ds?.Name : null,
                IsDirectDifferent: isValidExistingDataSet && ds?.IsDirect == dataSet.IsDirect));
        }

        // HasDescription and HasIcon only report whether the exported application carries a
        // description or an icon, not their content.
        return OperationResult.Success(new ApplicationImportPreviewResponseModel(
            ApplicationName: applicationExport.Name,
            HasDescription: !string.IsNullOrEmpty(applicationExport.Description),
            HasIcon: applicationExport.Icon != null,
            ImportPreviewData: new ApplicationImportPreviewData(DatasetsPreviewModel: datasets, FileName: fileName)));
    }

    /// <summary>
    /// Runs the whole import inside LogOperationAsync under one operation name. The data
    /// collections are created here and shared by every step of this call.
    /// </summary>
    public Task<IOperationResult> ImportApplicationAsync(
        ApplicationImportRequestModel importModel,
        ApplicationsExportViewModel applicationsExportView,
        CancellationToken cToken = default)
    {
        const string loggingOperator = "Importing Applications";
        var data = new ImportDataCollections();

        return _logger.LogOperationAsync(
            async (l, t) =>
            {
                l.StartApplicationImport(loggingOperator, data.OldAppIdToNew.Count, 0);

                var viewModel = applicationsExportView;
                var applicationViews = viewModel.ApplicationViews.ToArray();
                var dataSourceViews = viewModel.DataSourceViews;

                // Applications are created and saved first, so their old-to-new id map is filled
                // before SetCategories reads it.
                var srcEmptyApps = await CreateEmptyApplicationsAsync(
                    applications: importModel.Applications,
                    applicationViews: applicationViews.ToList(),
                    importModel.OwnerId,
                    data,
                    cToken);

                await SetCategories(data.OldAppIdToNew);

                // All data sources are loaded once. They serve both for the name match below and
                // as the list given to the custom data source importer.
                var existingDataSources = await _db.DataSources.ToListAsync();
                if (dataSourceViews is not null)
                {
                    foreach (var dataSourceView in dataSourceViews)
                    {
                        var existingVariant = existingDataSources.FirstOrDefault(f => f.Name == dataSourceView.Name);
                        // With the force option, the import collections are filled from the
                        // exported view and any same-named existing data source before creation is
                        // tried.
                        if (importModel.DataSourceOptions == DataSourceOptions.force)
                        {
                            FillImportDataCollections(dataSourceView, existingVariant, data);
                        }
                        
                        bool isSuccess = await CustomDataSourceImporter.TryCreateCustomDataSourceAsync(
                            answerMode: importModel.DataSourceOptions,
                            dataSourceView: dataSourceView,
                            data: data,
                            customSources: existingDataSources);
                        
                        // With use_existing, the import stops when no data source was created and
                        // none with this name exists. Applications saved earlier in this call stay
                        // in the database.
                        if (!isSuccess && existingVariant == null && importModel.DataSourceOptions == DataSourceOptions.use_existing)
                        {
                            return OperationResult.Failed(("Import error.", "Data source must be created for import to succeed"));
                        }
                    }
                }

                // The script preview getter is built here but only used after the related fields
                // are updated, and only in cloud mode.
                var transformationSourceScriptPreviewGetter = new ApplicationImportEtlTaskSourceScriptPreviewGetter(
                    new ApplicationImportDataPreviewRequester(),
                    new EtlTransformationScriptGetter(new EtlScriptGetters(new FreeSqlEtlScriptGetterFactory(true))));

                await UpdateRelatedFieldsAsync(
                    srcEmptyApps: srcEmptyApps,
                    applicationViews: applicationViews.ToList(),
                    dataSourceViews: dataSourceViews?.ToList()!,
                    ownerId: importModel.OwnerId,
                    needDataSourceExport: dataSourceViews is not null,
                    importModel.FilePath,
                    data: data,
                    cToken: cToken);

                if (AppStateHelper.PlatformMode == PlatformMode.Cloud)
                {
                    await transformationSourceScriptPreviewGetter.GetPreviewSourceSqlScriptsAsync(
                        MicroEtlTaskExecutionMode.Save,
                        false,
                        cToken);
                }

                return OperationResult.Success();
            },
            loggingOperator);
    }

    /// <summary>
    /// Returns the mapped new id and throws KeyNotFoundException when the old id has no entry. For
    /// example, with the map {5: 12}, GetNewId(5, map) returns 12, and GetNewId(6, map) throws.
    /// </summary>
    internal static int GetNewId<T>(T oldId, Dictionary<T, int> oldToNewDict)
    {
        if (oldToNewDict.TryGetValue(oldId, out var newId))
        {
            return newId;
        }

        throw new KeyNotFoundException("Import error. New id not found in oldToNewDict.");
    }
}
