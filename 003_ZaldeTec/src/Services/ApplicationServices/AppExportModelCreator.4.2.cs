/*
 * Builds the data package that exports an application, and exports single data sources on their
 * own. CreateApplicationExportModel works from one application query: it resolves the version and
 * the private data sources the user may access, optionally gathers external filter data sources,
 * and projects the application into an export view. It then prunes sources, data sets, filter
 * configs and bookmark values, and adds relationships, files, security rules and layouts.
 * CommitResult completes an ApplicationsExportViewModel with security-unit settings, environment
 * values and rewritten GUID references. Several steps write back through the shared EF context,
 * for example missing GUIDs and rebuild flags.
 */
#region

using System.Data;
using System.Runtime.CompilerServices;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.HttpContext;
using ZaldeTec.Core.Interfaces.Operations;
using ZaldeTec.Core.Models;
using ZaldeTec.Core.Models.RelationshipRulePaths;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ConfigurationDtos.ApplicationResourcesConfigDtos;
using ZaldeTec.DTOs.ConfigurationDtos.ApplicationResourcesConfigDtos.ModelRelationshipDtos;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.DTOs.ExportsDTOs.ModelExportDTOs;
using ZaldeTec.DTOs.PlatformSettingDtos;
using ZaldeTec.DTOs.UserDtos.GroupDtos;
using ZaldeTec.ExpressionBuilders;
using ZaldeTec.ExpressionBuilders.ExpressionParser;
using ZaldeTec.HttpContext;
using ZaldeTec.Models;
using ZaldeTec.Models.AppPermission.DashboardPermissions;
using ZaldeTec.Models.AppPermission.ModelPermissions;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.ModelRuleChecker.Validations.AggregateFunctionValidations;
using ZaldeTec.Services.ApplicationServices.SecurityManagementService;
using ZaldeTec.Services.ApplicationServices.SecurityServices.Abstractions;
using ZaldeTec.SqlExecutors;
using ZaldeTec.SqlExecutors.Interface;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboards.DashboardItems;
using ZaldeTec.ViewModels.DataSetViewModels.Views;
using ZaldeTec.ViewModels.Platform;
using ZaldeTec.ViewModels.Platform.Views;
using File = ZaldeTec.Models.File;
// ReSharper disable ArrangeMethodOrOperatorBody
// ReSharper disable UnusedMember.Local
// ReSharper disable AsyncVoidLambda

#endregion

namespace ZaldeTec.Services.ApplicationServices;
public sealed partial class AppExportModelCreator
{
    /// <summary>
    /// Assembles the export DTO for one application as seen by the given user. The order of steps
    /// matters. The query from LoadApplications feeds version lookup, projection and relationship
    /// loading. accessiblePdsIds both filters data sets and builds the exclusion list. DataSources
    /// must be pruned before filter configs and bookmark values are checked against the sources
    /// that remain.
    /// </summary>
    public async Task<IOperationResult<ExportedApplicationDataDto>> CreateApplicationExportModel(Guid applicationId, bool needDataSourceExport, bool needSecurityRulesExport, ZaldeTecUser user,
        ExportEnvironmentDto environmentDto)
    {
        // The result is queried several times below (ProjectTo, First, the DataSource include),
        // and each use runs its own database round trip.
        var query = await LoadApplications(applicationId, environmentDto.AppUrl, needDataSourceExport, user);
        
        // Number on the returned version decides below whether security rules are exported.
        var appVersion = await GetAppVersion(user, query, environmentDto.EvvivioVersion);
        var app = await GetApplication(applicationId);
        // Ids of the private data sources visible to the current user. Data sets, the main data
        // source and static relationships tied to any other id are kept out of the export.
        var accessiblePdsIds = await _securityService.GetAccessiblePdsForCurrentUserAsync();

        // These defaults stand when the application has no data source, so the later Concat and
        // RemoveAll calls never see null.
        var changedParameters = Enumerable.Empty<ChangedParameterRecord>().ToList();

        var externalDataSource = Array.Empty<DataSource>();
        var notImportedDataSetsIds = Enumerable.Empty<int>().ToList();
        var notImportedDataSourcesIds = Enumerable.Empty<int>().ToList();
        var disabledDataSources = Enumerable.Empty<int>().ToList();
        
        // External filter data sources and changed parameters are only computed when the
        // application has a data source.
        if (ApplicationHasDataSource(query))
        {
           (externalDataSource, notImportedDataSetsIds, notImportedDataSourcesIds, changedParameters) = await GetFilterConfigAndDataSetsIds(
                    applicationId, 
                    needDataSourceExport, 
                    environmentDto, 
                    user);
        }

        var appFolders = await GetAppFolders(applicationId);
        app.Folders = appFolders.Select(folder => folder.ExportView()).ToList();
        
        // AutoMapper projection of the application; FirstAsync throws InvalidOperationException
        // when the query returns no row.
        var appExportModel =
            await query.ProjectTo<ApplicationExportView>(_mapper.ConfigurationProvider)
                .FirstAsync();
        // Description and CreationDate come from the entity loaded by GetApplication and overwrite
        // whatever the projection filled in.
        appExportModel.Description = app.Description;
        appExportModel.CreationDate = app.CreationDate;
        appExportModel.Version = appVersion.Name;
        
        // First() runs a separate synchronous query just to read the temporary-model flag.
        appExportModel.IsTemporaryModel = query.First().IsTemporaryModel;

        // Example: accessible ids {4, 7} and data sets on abstractions 4, 5 and 7 leave only the
        // data sets on 4 and 7.
        appExportModel.DataSets = appExportModel.DataSets.Where(ds => accessiblePdsIds.Contains(ds.DataSourceAbstractionId))
            .ToList();

        appExportModel.Folders = app.Folders.OrderBy(folder => folder.Id).ToList();

        appExportModel.ModelRelationships = await GetModelRelationships(query, accessiblePdsIds);

        // Excluded ids are disabledDataSources plus the application's main data source id when
        // that id is not accessible. Example: main source 9 with accessible ids {4, 7} gives [9].
        var excludedDataSourceIds =
            disabledDataSources
                .Concat(await query.Include(app => app.DataSource).Where(app => app.DataSourceId.HasValue)
                    .Select(app => app.DataSource.Id).Except(accessiblePdsIds).ToListAsync()).ToList();

        // The main source and its related sources are only added when the caller asked for data
        // sources and the main source is not excluded. First throws if DataSources lacks the main
        // source id.
        if (needDataSourceExport && !excludedDataSourceIds.Contains(appExportModel.DataSourceId))
        {
            var ds = appExportModel.DataSources.First(dsw => dsw.Id == appExportModel.DataSourceId);
                  
            ds.TableNameFilter = environmentDto.TableNameFilter;

            // Collects the ids of related sources of type TaggableConfigDto<int> whose
            // DataSourceCategoryId equals the application id.
            var filterIds = ds.RelatedDataSources.OfType<TaggableConfigDto<int>>().Where(rds => rds.DataSourceCategoryId == applicationId).Select(rds => rds.Id).ToHashSet();
            // A related source stays when it has no category, or its category id is not in
            // filterIds, and it is not excluded. The survivors also become AdditionalDataSources.
            ds.RelatedDataSources = ds.RelatedDataSources.Where(rds => (rds.DataSourceCategoryId is null || !filterIds.Contains(((TaggableConfigDto<int>)rds).DataSourceCategoryId!.Value)) && !excludedDataSourceIds.Contains(rds.Id)).ToList();
            appExportModel.AdditionalDataSources = ds.RelatedDataSources;
        }

        // For each excluded id the loop removes that data source and every data set built on it.
        appExportModel.NotExportedDataSourceIds = excludedDataSourceIds.ToList();
        foreach (var dataSourceFilter in appExportModel.NotExportedDataSourceIds)
        {
            appExportModel.DataSources.RemoveAll(dsw => dsw.Id == dataSourceFilter);
            appExportModel.DataSets.RemoveAll(dsw => dsw.DataSourceAbstractionId == dataSourceFilter);
        }
    
        // These id lists are the ones returned by GetFilterConfigAndDataSetsIds, or the empty
        // defaults.
        appExportModel.DataSets.RemoveAll(dsw => notImportedDataSetsIds.Contains(dsw.Id));
        appExportModel.DataSources.RemoveAll(dsw => notImportedDataSourcesIds.Contains(dsw.Id));

        // Data set models are read after the pruning and receive the same id lists so they match.
        appExportModel.DataSetModels =
            await GetDataSetModels(query, notImportedDataSetsIds, notImportedDataSourcesIds);

        appExportModel.FileInfo = await GetFiles(appVersion);
        appExportModel.AdditionalDataSourceModels = externalDataSource;

        // Security rules are exported only when the version number is exactly 3 and the caller
        // asked for them.
        if (appVersion.Number == 3 && needSecurityRulesExport)
        {
            appExportModel.SecurityRules = await _applicationSecurityService.GetSecurityRulesForApplication(applicationId);
            appExportModel.QuerySecurityRules = await _querySecurityService.GetSecurityRulesForQuery(applicationId);
        }

        appExportModel.CalculatedColumnArguments = await GetExpressionArguments();

        appExportModel.ArgumentServices = await GetArgumentServices(environmentDto.AppUrl);

        // FilterConfigs may be null here, hence ?. The first pass drops configs on excluded
        // sources; the second drops any whose FilterId is not among the remaining DataSources.
        appExportModel.FilterConfigs?.RemoveAll(fa => excludedDataSourceIds.Contains(fa.FilterId));
        appExportModel.FilterConfigs?.RemoveAll(fa => appExportModel.DataSources.All(dsw => dsw.Id != fa.FilterId));

        // The same two-pass pruning is applied to bookmark values. BookmarkLinks has no null
        // guard, so it must be non-null after projection.
        foreach (var appFilterBookmark in appExportModel.BookmarkLinks)
        {
            appFilterBookmark.FilterBookmarkConfigExportView.FilterBookmarkValues.RemoveAll(x => excludedDataSourceIds.Contains(x.FilterValue.DataSourceId));
            appFilterBookmark.FilterBookmarkConfigExportView.FilterBookmarkValues.RemoveAll(x =>
                appExportModel.DataSources.All(dsw => dsw.Id != x.FilterValue.DataSourceId));
        }

        // The projected references are replaced by the list GetExpressionFieldReferences derives
        // from them and the app URL.
        appExportModel.ExpressionFieldReferences = await GetExpressionFieldReferences(appExportModel.ExpressionFieldReferences, environmentDto.AppUrl);
        appExportModel.CustomColorSettings = await GetCustomColorSettings();
        // Bookmarks are looked up by the integer application Id, not the Guid.
        appExportModel.BookmarksFilterToTrigger = await GetFilterBookmarks(app.Id);
        
        appExportModel.Layouts = await GetLayouts(applicationId);
        appExportModel.LayoutItems = await GetLayoutItems(applicationId);
        appExportModel.SettingsContainerLayoutItems = await GetLayoutItemContainerSettings(applicationId);

        // changedParameters from the filter data sources are handed to the DTO here.
        return new OperationResult<ExportedApplicationDataDto>(
            ExportedApplicationDataDto.Create(
                app,
                appExportModel,
                appVersion,
                changedParameters
                ));
    }

    /// <summary>
    /// Finds the distinct data sources linked to the application's filters and attaches each one's
    /// model. It post-processes each main data set and computes changed parameters. It keeps the
    /// sources the user may access as additional sources, gives them missing GUIDs, counts their
    /// usage and generates their export models. The two id lists are created here and returned
    /// without any ids added.
    /// </summary>
    async Task<(DataSource[] externalDataSource, List<int> notImportedDataSetsIds, List<int> notImportedDataSourceIds, List<ChangedParameterRecord> changedParameters)> GetFilterConfigAndDataSetsIds(Guid applicationId, bool needDataSourceExport, ExportEnvironmentDto environmentDto, ZaldeTecUser user)
    {
        // Distinct removes data sources shared by several filters. The entity list is then used in
        // Contains by the next two queries.
        var appFilterDataSources = await 
            _context
                .AppFilterDataSources
                .Where(appFilterDataSource => appFilterDataSource.AppFilter.Application.AppGuid == applicationId)
                .Select(appFilterDataSource => appFilterDataSource.DataSource)
                .Distinct()
                .ToListAsync();

        // Field lists are included because each model is attached to its data source below.
        var dataSourceModels = await _context
            .DataSourceModels
            .Include(x => x.FieldList)
            .Where(x => appFilterDataSources.Contains(x.DataSource))
            .ToListAsync();
        var dataSources = await _context
            .DataSources
            .Where(x => appFilterDataSources.Contains(x))
            .Include(x => x.MainDataSet)
            .ToListAsync();

        dataSources.ForEach(dataSource =>
        {
            // Single throws unless exactly one loaded model belongs to the data source.
            dataSource.DataSourceModel =
                dataSourceModels.Single(bw =>
                    bw.DataSource.Id == dataSource.Id);
            
            // The main data set is post-processed before parameters are compared and sources
            // generated.
            _postProcessorService.Process(dataSource.MainDataSet);
        });

        var changedParameters = await GetFilterChangedParameters(dataSources, environmentDto.AppUrl, needDataSourceExport);
        var notImportedDataSetsIds = new List<int>();
        var notImportedDataSourcesIds = new List<int>();
        // This is a deferred Where over a list. HasAdditionalDataSourceAccess runs again on each
        // enumeration: in SetRandomGuid, CountUsageForAsync and GenerateSources.
        var properAdditionalDatasource = dataSources.Where(ds =>
            _accessibilityService.HasAdditionalDataSourceAccess(user, ds));
        
        // GUIDs are assigned and saved before usage counting and source generation read these
        // entities.
        SetRandomGuid(properAdditionalDatasource);
        
        var dataSourceAnalyzer = new DataSourceAnalyzer(_context);
        await dataSourceAnalyzer.CountUsageForAsync(properAdditionalDatasource);
        
        return (
            await _dataSourceExportExecutor.GenerateSources(properAdditionalDatasource, environmentDto.EvvivioVersion, true, environmentDto.TableNameFilter),
            notImportedDataSetsIds,
            notImportedDataSourcesIds,
            changedParameters);
    }

    /// <summary>
    /// Gives each data source and each of its data sets a new Guid when it has none, and keeps
    /// existing GUIDs. Only data sources that received a Guid are marked updated, while every data
    /// set is marked updated. One synchronous SaveChanges writes everything.
    /// </summary>
    void SetRandomGuid(IEnumerable<DataSource> properAdditionalDatasource)
    {
        foreach (var ds in properAdditionalDatasource)
        {
            if (ds.Guid is null)
            {
                ds.Guid = Guid.NewGuid();

                _context.Update(ds);
            }
            
            foreach (var dataSet in ds.DataSets)
            {
                dataSet.Guid ??= Guid.NewGuid();

                _context.Update(dataSet);
            }
        }

        _context.SaveChanges();
    }

    /// <summary>
    /// Loads the dynamic relationships of the application's main data source and the static
    /// relationships of accessible sources, and returns both as export DTOs. Side effects: it fills
    /// missing rule paths, flags filter data sets for rebuild and saves. Save errors are only
    /// logged.
    /// </summary>
    private async Task<List<ModelRelationshipBase>> GetModelRelationships(IQueryable<Application> query,
        IQueryable<int> accessiblePdsIds,
        int additionalDataSourceId = 0)
    {
        var collectionOfRelationships = new List<ModelRelationshipBase>();

        if (_context.Database.CurrentTransaction == null)
        {
            await _context.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        }
        var transaction = _context.Database.CurrentTransaction!.GetDbTransaction();

        List<EditorDataSetModelRelationship> editorDataSetModelRelationshipWhere;
        await using (var connection = _context.Database.GetDbConnection())
        {
            // Evaluates to 0 when the application has no data source, because FirstOrDefault
            // returns the int default.
            var dataSourceId = await query.Include(app => app.DataSource).Where(app => app.DataSourceId.HasValue)
                .Select(app => app.DataSource.Id).FirstOrDefaultAsync();
            if (connection.State.Equals(ConnectionState.Closed)) await connection.OpenAsync();
            // Keeps the application's relationships whose data source is the main source, or whose
            // category is the main source id or additionalDataSourceId (0 unless given). Example:
            // main id 9 matches relationships on source 9 or in category 9.
            editorDataSetModelRelationshipWhere = await _context.EditorDataSetModelRelationship
                .Include(mr => mr.EditorDataSetModelRelationshipField)
                .Where(mr => query.SelectMany(app => app.ModelRelationships)
                    .Select(mr => mr.EditorDataSetModelRelationship.Id)
                    .Contains(mr.EditorDataSetModelRelationship.Id) && (mr.DataSource.Id == dataSourceId || mr.DataSource.DataSourceCategoryId == dataSourceId || mr.DataSource.DataSourceCategoryId == additionalDataSourceId))
                .ToListAsync();
            // The connection is closed only if it was opened or already open; a closed one is left
            // as is.
            if (connection.State == ConnectionState.Open)
                await connection.CloseAsync();
        }

        if (_context.Database.CurrentTransaction != null)
        {
            await _context.Database.CurrentTransaction!.CommitAsync();
        }

        foreach (var edit in editorDataSetModelRelationshipWhere)
        {
            if (edit.IsRuntimeRelationship)
            {
                // A runtime relationship without a rule path gets one. The old rules are converted
                // by the migration service and serialized into a query path.
                if (string.IsNullOrWhiteSpace(edit.RelationshipRulePath))
                {
                    var parsedPaths =
                        await _relationshipRuleMigrationService.AppConvertOldRelationshipRules(edit.Id);
                    edit.RelationshipRulePath = RelationshipRulePathExtensions.SerializeToClickhouseQueryPath(parsedPaths!, _context);
                }
                
                // Filter relationships flag their data set for rebuild. FirstAsync throws if the
                // data set id does not exist.
                if (edit.IsFilter)
                {
                    var dataSet = await _context.DataSets.FirstAsync(x => x.Id == edit.DataSetId);
                    dataSet.NeedRebuild = true;
                    _context.DataSets.Update(dataSet);
                }
            }
            
           // Every loaded relationship, runtime or not, is exported as Dynamic.
           collectionOfRelationships.Add(edit.CreateModelRelationshipDtosForExport(relationshipType: RelationshipTypeUsedInModel.Dynamic));
        }

        // A failed save is logged with its message only and the export continues, so path and
        // rebuild changes may stay unsaved.
        try
        {
            await _context.SaveChangesAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
        }

        // A static relationship is kept when its first data source whose main data set has
        // SourceType 0 is accessible.
        var staticRelationship = await _context.StaticDataSetModelRelationship
            .Where(mr => accessiblePdsIds.Contains(mr.DataSources.First(x => x.MainDataSet.SourceType == 0).Id))
            .Include(rel => rel.StaticDataSetModelRelationshipFields)
            .ToListAsync();
        collectionOfRelationships.AddRange(staticRelationship.Select(x =>
            x.CreateModelRelationshipDtosForExport(RelationshipTypeUsedInModel.Static)));

        return collectionOfRelationships;
    }

    /// <summary>
    /// Completes a projected ApplicationsExportViewModel. For version 3 and above it adds special
    /// attributes, sort and generated-field settings, entity access, cascading filters and filter
    /// configs, and marks permitted dashboard fields; for older versions it empties those lists. It
    /// then removes the external source, stamps environment values, rewrites GUID references,
    /// resets parameters and clears the database name on non-external data set models.
    /// </summary>
    private async Task<IOperationResult<ExportedApplicationDataDto>> CommitResult(Application app,
        ApplicationsExportViewModel appExportModel, ZaldeTecUser user, AppVersion appVersion,
        IEnumerable<DataSource> externalDataSource,
        IEnumerable<ChangedParameterRecord> changedParameters, ExportEnvironmentDto environmentDto)
    {
        if (appVersion.Number >= 3)
        {
            // Special attribute values stored for this application are passed through App_Data to
            // get their updated identity values.
            var specialAttributes =
                App_Data.GetUpdatedSpecialSecurityIdentity(
                    (await GetSpecialAttributesValuesListFromApp(app.Id, _context)).ToList());
            var permittedDashboardItemFields = new HashSet<DashboardPermission>();
            // Without security the set stays empty, so MarkPermittedDashboardItemFields gets no
            // granted fields.
            if (_environmentService.UseSecurity)
            {
                permittedDashboardItemFields = await GetPermittedDashboardItemFields(user, app.AppGuid);
            }

            // Must run after specialAttributes is known, since field AttributeIds are looked up in
            // it.
            appExportModel = InsertSpecialAttributeIfNeed(appExportModel, specialAttributes);
            
            var appPermissionsList =
                await _context.AppPermissions.Where(appPermission => appPermission.ApplicationId == app.Id)
                    .ToListAsync();

            var modelRulesPermissionList =
                _accessibilityService.GetPermittedModelRulesPermissions(appPermissionsList, user);

            // Sort orders are derived from the model rule permissions the user holds in this
            // application.
            var targetSecurityUnitModelRuleSortOrders = GetModelRulesSortOrders(modelRulesPermissionList);

            var modelRuleDataSourceSortOrders = await GetModelRuleAppDataSourceSortOrders(modelRulesPermissionList);
            // Sort settings belong to calculated fields whose data source owner lists this
            // application's Guid. The query stays deferred until ProjectTo.
            var iSortSetting = _context.CalculatedFieldValidations
                .Include(x => x.CalculatedField)
                .ThenInclude(x => x.DataSource)
                .Include(sort => sort.TargetSort)
                .ThenInclude(s => s.TargetExpressionReferencesSort)
                .ThenInclude(s => s.TargetOutputExpressionReferencesSort)
                .ThenInclude(s => s.Expression)
                .ThenInclude(s => s.ExpressionArguments)
                .Where(x => x.CalculatedField.DataSource.Owner.AppGuids.Contains(app.AppGuid));                
            appExportModel.CustomSortSettings = await iSortSetting.ProjectTo<CustomSortSettingExportView>(_mapper.ConfigurationProvider).ToListAsync();
            // Generated-field settings are matched through the data source owner of each
            // calculated field's first origin.
            var iModelAggregateFunctionField =
                _context.ModelAggregateFunctionValidations
                    .Include(x => x.ModelAggregateFunctionField)
                    .Include(x => x.CalculatedField)
                    .ThenInclude(x => x.Origin.First().DataSource)
                    .Include(input => input.TargetInput)
                    .ThenInclude(s => s.TargetExpressionReferences)
                    .ThenInclude(s => s.TargetOutputExpressionReferences)
                    .ThenInclude(s => s.Expression)
                    .ThenInclude(s => s.ExpressionArguments)
                    .Where(x => x.CalculatedField.Origin.First().DataSource.Owner.AppGuids.Contains(app.AppGuid));

            appExportModel.CustomGeneratedFieldSettings = await iModelAggregateFunctionField.ProjectTo<CustomGeneratedFieldSettingExportView>(_mapper.ConfigurationProvider).ToListAsync();
            var targetSecurityUnitDashboardPermissions =
                _accessibilityService.GetPermittedDashboardPermissions(appPermissionsList, user, false);

            appExportModel.SpecialSpecialAttributes = specialAttributes;

            var targetSecurityUnitDashboardPermissionsSortOrders =
                GetDashboardPermissionSortOrders(targetSecurityUnitDashboardPermissions);
            // First throws if no user group is flagged as default. The mapped view is attached to
            // each read-access entry below.
            var defaultUserGroupExportView = _mapper.Map<UserGroupExportView>(_context.UserGroups.First(x => x.IsDefault));
            // One read-access entry per application row with this Guid.
            var eaList = _context.Applications.Where(x => x.AppGuid == app.AppGuid)
                .Select(application => new EntityAccessExportView
                    {AppGuid = application.AppGuid, UserGroupId = application.ReadAccessUserGroupId, UserGroup = defaultUserGroupExportView})
                .ToList();
            // Adds entries for owned data sources with read or modify groups, and for the
            // application's modify group, to the read-access entries.
            var cfaList = eaList
                .Concat(_context.DataSources.Where(x => x.ReadAccessUserGroup != null).Where(x => x.Owner != null)
                    .Where(x => x.Owner.AppGuids.Contains(app.AppGuid))
                    .Select(dataSource => new EntityAccessExportView
                    {
                        DsGuid = dataSource.DsGuid, UserGroupId = dataSource.ReadAccessUserGroup.Id,
                        UserGroup = dataSource.ReadAccessUserGroup
                    }))
                .Concat(_context.DataSources.Where(x => x.ModifyAccessUserGroup != null)
                    .Where(x => x.Owner != null)
                    .Where(x => x.Owner.AppGuids.Contains(app.AppGuid))
                    .Select(dataSource => new EntityAccessExportView
                    {
                        DsGuid = dataSource.DsGuid, UserGroupId = dataSource.ModifyAccessUserGroup.Id,
                        UserGroup = dataSource.ModifyAccessUserGroup
                    }))
                .Concat(_context.Applications.Where(x => x.AppGuid == app.AppGuid)
                    .Where(x => x.ModifyAccessUserGroup != null)
                    .Select(application => new EntityAccessExportView
                        {AppGuid = application.AppGuid, UserGroupId = application.ModifyAccessUserGroupId, UserGroup = _mapper.Map<UserGroupExportView>(application.ModifyAccessUserGroup)}));
            // UserEntityAccess receives only the read-access entries in eaList.
            appExportModel.UserEntityAccess = eaList;
            appExportModel.CascadingFilterLinks =
                await _cascadingFilterService.GetAppCascadingFilters(app.Id, user, environmentDto.AppUrl);

            // Replaces any projected filter configs with this application's report filters and
            // their hidden flags.
            appExportModel.FilterConfigs = _context.ReportFilters
                .Where(x => x.Filter.Application.Id == app.Id)
                .Select(x => new FilterConfigExportView(x.FilterId, x.IsHidden))
                .ToList();

            MarkPermittedDashboardItemFields(appExportModel, permittedDashboardItemFields,
                targetSecurityUnitDashboardPermissionsSortOrders);
        }
        else
        {
            appExportModel.UserEntityAccess = new List<EntityAccessExportView>();
            appExportModel.CascadingFilterLinks = new List<CascadingFilterExportView>();
            appExportModel.FilterConfigs = new List<FilterConfigExportView>();
        }

        // Removes the data source matching the first external source. When there is none, the id
        // is null and nothing is removed.
        appExportModel.DataSources!.RemoveAll(dsw => dsw.Id == externalDataSource.FirstOrDefault()?.Id);
            
            appExportModel.AppUrl = environmentDto.AppUrl;
            appExportModel.WorkspaceUrl = environmentDto.WorkSpaceUrl;
            appExportModel.ReleaseNumber = environmentDto.ReleaseNumber;
            appExportModel.EvvivioVersion = environmentDto.EvvivioVersion;

            // Runs after AppUrl is set, because CorrectAppUrl copies app.AppUrl into every data
            // source.
            CorrectAppUrl(appExportModel!);

            // Reflection confirms the static field exists before its names are read; each name
            // becomes one string view.
            var field = typeof(Intelligent).GetField(nameof(Intelligent.IntelligentDateNames));
            if (field is not null)
                appExportModel.Intelligents =
                    Intelligent.IntelligentDateNames.Select(intelligentDate =>
                        new StringValueDatumExportView(intelligentDate)).ToList();

            var parameters = await GetApplicationParameters();
            // Fixed parameters are removed from the export. Example: [A fixed, B variable, C
            // other] leaves [B, C], and B gets String/All variable settings.
            var parameterRemoveList = parameters.ParameterValues.Where(x => x.ParameterType == ParameterType.Fixed).ToList();
            foreach (var parameter in parameterRemoveList) 
                parameters.ParameterValues.Remove(parameter);

            foreach (var parameter in parameters.ParameterValues)
            {
                // The default value is cleared and the description is overwritten with a fixed
                // literal for every remaining parameter.
                parameter.DefaultValue = string.Empty;
                parameter.Description = "!return removeChanges();";
                if (parameter.ParameterType == ParameterType.Fixed)
                {
                    parameter.FixedValue = string.Empty;
                }
                if (parameter.ParameterType == ParameterType.Variable)
                {
                    parameter.VariableSettings = new VariableSettingsExportView
                        { ReleaseDataType = ReleaseDataType.String, ReleaseValuesType = ReleaseValuesType.All };
                }
            }

            appExportModel.ApplicationParameters = parameters;
            // Only each query's name and value are exported.
            appExportModel.QueryConfigs = await _context.Queries
                .Where(x => x.Application.Id == app.Id)
                .Select(x => new QueryExportView { Name = x.Name, QueryValue = x.QueryValue }).ToListAsync();

            if (appVersion.Number >= 3)
            {
                // Arguments that lack expressions are removed before the version 3 settings are
                // filled.
                RemoveArgumentsWithoutExpressions(appExportModel);
                appExportModel.ChangedParameters = changedParameters.ToList();
                appExportModel.LowerLimitDateGroupingSetting = await GetLowerLimitGroupingSettings();
                // These flag lists hold ids of all data sources with the flag set, not only this
                // application's.
                appExportModel.MultipleFactTableFilterSettings =
                    await _context.DataSources!.Where(ds => ds.ApplyFiltersToAllFacts).Select(ds => ds.Id).ToListAsync();

                appExportModel.OptimizedFactFilterSettings =
                    await _context.DataSources!.Where(ds => ds.OptimizeFactFilters).Select(ds => ds.Id).ToListAsync();

                appExportModel.MaterializedCalculatedColumns =
                    await _context.DataSources!.Where(ds => ds.MaterializeCalculatedColumns)
                        .Select(ds => ds.Id).ToListAsync();

                appExportModel.NonCachingFilters = (await _context.DataSources!
                    .Where(ds => ds.NonCachingFilter).ToListAsync()).Select(ds => ds.Id).ToList();
                appExportModel.ShouldMigrateDataSourceIsReferencedValue = ShouldMigrate(_logger);
                // AddRange appends to whatever list the model already holds.
                appExportModel.MigratedStaticRelationships.AddRange(await _context.StaticDataSetModelRelationship
                    .Select(relationship => new MigratedStaticToFilter{Left = relationship.Field1.ColumnName, Right = relationship.Field2.ColumnName, LeftDataSource = relationship.SourceField1DataSource.Id,
                        RightDataSource = relationship.SourceField2DataSource.Id}).ToListAsync());
                await ModifyEntitiesForUser(app.Id, user, appExportModel);
            }
            
            // Only data set models referenced by a remaining data set are affected; the query is
            // deferred until the loop.
            var dataSetModels = appExportModel.DataSetModels.Where(dataSetWrapper =>
                appExportModel.DataSets.Select(dataSet => dataSet.DataSetModelId).Contains(dataSetWrapper.Id));

            foreach (var dataSetModel in dataSetModels.Where(dataSetWrapper => !dataSetWrapper.IsExternalData))
            {
                // Non-external models lose their database name, while external ones keep it.
                dataSetModel.Configuration.Database = string.Empty;
            }

            return new OperationResult<ExportedApplicationDataDto>(
                ExportedApplicationDataDto.Create(
                    app,
                    appExportModel,
                    appVersion
                )
            );
        }

    /// <summary>
    /// Combines the user's dashboard grants stored for this application with cached grants for it.
    /// UnionWith skips entries the set already considers equal.
    /// </summary>
    private static async Task<HashSet<DashboardPermission>> GetPermittedDashboardItemFields(ZaldeTecUser user,
        Guid appGuid)
    {
        var permittedDashboardItemFields = await user.GrantedDashboards
            .Where(g => g.DashboardItemField.DashboardItem.Dashboard.Application.AppGuid == appGuid)
            .Select(g => new DashboardPermission
            {
                DashboardItemField = g.DashboardItemField,
                FilterType = g.FilterType,
                ReferenceType = g.ReferenceType
            })
            .ToHashSetAsync();

        // When the cache has no entry for the application, only the stored grants are returned.
        var permittedDashboardItemFieldCache = user.CachedGrantedDashboardData?.FirstOrDefault(g =>
            g.ApplicationId == appGuid)?.DashboardItemFields;

        if (permittedDashboardItemFieldCache != null)
            permittedDashboardItemFields.UnionWith(permittedDashboardItemFieldCache);
        return permittedDashboardItemFields;
    }

    /// <summary>
    /// Returns one link per application bookmark that has a trigger bookmark, skipping those whose
    /// filter id is not an existing data source id. The data set model attached to a link depends
    /// on whether a column name is set.
    /// </summary>
    async Task<List<FilterBookmarkLinkExportView>> GetFilterBookmarks(int applicationId)
    {
        var appFilterBookmarks = _context.AppFilterBookmarks
            .Where(appFilterBookmark => appFilterBookmark.FilterToTriggerBookmark != null)
            .Where(abw => abw.Application.Id == applicationId)
            .ProjectTo<AppFilterBookmarkExportView>(_mapper.ConfigurationProvider)
            .ToList();

        // All data source ids and model ids are loaded once, so the loop checks membership in
        // memory.
        var dataSources = await _context.DataSources
            .Select(d => d.Id)
            .ToListAsync();

        var dataSourceModels = await _context.DataSourceModels
            .Include(x => x.FieldList)
            .Select(d => d.Id)
            .ToListAsync();
        
        var bookmarkLinks = new List<FilterBookmarkLinkExportView>();
        
        foreach (var appFilterBookmark in appFilterBookmarks)
        {
            var triggerId = appFilterBookmark.AppFilterConfig.FilterId;
            if (!dataSources.Contains(triggerId))
                continue;
            // The filter id is checked against model ids. On a match the current source replaces
            // the model; otherwise DataSet is null.
            appFilterBookmark.AppFilterConfig.DataSet = dataSourceModels.Contains(appFilterBookmark.AppFilterConfig.FilterId)
                ? Models.DataConfigs.DataSourceModel.CurrentSourceInsteadOfModel(_context, appFilterBookmark.AppFilterConfig.FilterId)?.ProjectTo<DataSourceModelExportView>(_mapper.ConfigurationProvider).FirstOrDefault()
                : null;

            var filterBookmark = _mapper.Map<FilterBookmarkConfigExportView>(appFilterBookmark.FilterToTriggerBookmark);
            // When a column name is set and differs from the literal compared here, DataSet is
            // replaced by the data set model of the filter's data source.
            if (appFilterBookmark.AppFilterConfig.ColumnName != null && appFilterBookmark.AppFilterConfig.ColumnName != "Не выбрано")
            {
                // если фильтр являтся кликабельной логической таблицей, то указывается его нынешний источник - логическая таблица
                appFilterBookmark.AppFilterConfig.DataSet = await _context.DataSetModels.Where(dsm => dsm.DataSource.Id == appFilterBookmark.AppFilterConfig.FilterId)
                    .ProjectTo<DataSourceModelExportView>(_mapper.ConfigurationProvider).FirstOrDefaultAsync();
            }
            // TriggerId and FilterId both hold the config's FilterId.
            var bookmarkLink = new FilterBookmarkLinkExportView
            {
                FilterId = appFilterBookmark.AppFilterConfig.FilterId,
                IsCrossFilter = appFilterBookmark.AppFilterConfig.IsCrossFiltering,
                TriggerId = triggerId,
                FilterBookmarkConfigExportView = filterBookmark,
                ColumnName = appFilterBookmark.AppFilterConfig.ColumnName,
                DataSourceModel = appFilterBookmark.AppFilterConfig.DataSet,
                AppFilterBookmarkExportViewjoinType = appFilterBookmark.AppFilterConfig.FilterJoinType,
            };
            bookmarkLinks.Add(bookmarkLink);
        }

        return bookmarkLinks;
    }

    /// <summary>
    /// Sets AttributeId on every data source field whose column name starts with
    /// "__specialattribute" to the matching attribute's HttpIdentityValue, or to null when no name
    /// matches. The model is changed in place and the same instance returned.
    /// </summary>
    private static ApplicationsExportViewModel InsertSpecialAttributeIfNeed(
        ApplicationsExportViewModel appExportModel,
        IEnumerable<SpecialSpecialAttribute> specialAttributes)
    {
        if (appExportModel.DataSources == null) return appExportModel;

        foreach (var ds in appExportModel.DataSources)
        foreach (var fields in ds.FieldList)
        {
            if (!fields.ColumnName.StartsWith("__specialattribute"))
                continue;

            var specialAttribute =
                specialAttributes.FirstOrDefault(w => w.SpecialAttributeOrWidgetName == fields.ColumnName);

            fields.AttributeId = specialAttribute?.HttpIdentityValue;
        }

        return appExportModel;
    }

    /// <summary>
    /// Maps each original security attribute id to the data source ids of the model rule filter
    /// validations that use it. With platform security, available sources come from a database
    /// function filtered by table names, user groups, profile tags and working app Guid. Otherwise
    /// a source counts when one of its origins belongs to the working app.
    /// </summary>
    async Task<Dictionary<int, List<int>>> GetModelRuleAppDataSourceSortOrders(
        IEnumerable<ModelPermission> modelRulesPermissionList)
    {
        if (_config.UsePlatformSecurity == true)
        {
            var specialAttributesValues = App_Data.GetCurrentUserSpecialAttributesValues();
            var profileTagIds = await _profileTagService.GetProfileTagIdsForUser();
            var tableNameFilter = await _securityService.GetAllTableNamesForCurrentUserAsync();

            // {0} to {3} are passed by FromSqlRaw as parameters. Profile tag ids are sent as
            // strings and cast to an integer array in SQL, and a null list becomes an empty array.
            var availablePds = await _context.AppDataSources
                .FromSqlRaw(@"SELECT * FROM platform_get_all_granted (p_table_name_for_filter:= {0}, p_groups_guids := {1}) " +
                            "WHERE datasource_id in  (SELECT DISTIDs.id FROM UNNEST({2}::TEXT::INTEGER[]) AS DISTIDs(id)) and app_guid = {3} ",
                    tableNameFilter.ToArray(), specialAttributesValues["USERGROUP"].ToArray(),
                    (profileTagIds ?? new List<int>() ).Select(x=> x.ToString()).ToArray(), _context.WorkingAppGuid)
                .Select(appPds => appPds.PrivateDataSource)
                .Select(pds => pds.Id)
                .ToListAsync();
            // Example: attribute A validated on sources 4 and 5, with available {4}, gives {A:
            // [4]}. GroupBy ensures no key repeats.
            return modelRulesPermissionList.SelectMany(mrp => mrp.ModelRule!.ModelRuleFilterValidations)
                .Where(filterValidation => availablePds.Contains(filterValidation.DataSource.Id))
                .GroupBy(x => x.SecurityAttributeId.ToOriginal())
                .ToDictionary(g => g.Key, g => g.Select(x => x.DataSource.Id).ToList());
        }

        return modelRulesPermissionList
            .SelectMany(mrp => mrp.ModelRule!.ModelRuleFilterValidations)
            .Where(filterValidation =>
                filterValidation.DataSource.Origin.Any(origin => origin.Owner!.WorkingAppGuid == _context.WorkingAppGuid))
            .GroupBy(x => x.SecurityAttributeId.ToOriginal())
            .ToDictionary(g => g.Key, g => g.Select(x => x.DataSource.Id).ToList());
    }

    /// <summary>
    /// Sets ApplicationUrl on additional sources, data set sources and data sources. It then
    /// rewrites the application Guid in their linked model GUIDs and in the other exported
    /// collections.
    /// </summary>
    private void CorrectAppUrl(ApplicationsExportViewModel app)
    {
        if (!app.AdditionalDataSources.IsNullOrEmpty())
        {
            foreach (var ds in app.AdditionalDataSources!)
            {
                ds.ApplicationUrl = app.AppUrl;
                ReplaceAppGuidInLinkedNamedChildDataSourceModelGuids(ds, app);
                ReplaceAppGuidInLinkedNamedDataSourceModelGuids(ds, app);
            }
        }

        if (!app.DataSets.IsNullOrEmpty())
            foreach (var ds in app.DataSets!)
            {
                // Each data set must carry a DataSource here, since it is dereferenced without a
                // check.
                ds.DataSource!.ApplicationUrl = app.AppUrl;
                ReplaceAppGuidInLinkedNamedChildDataSourceModelGuids(ds.DataSource, app);
                ReplaceAppGuidInLinkedNamedDataSourceModelGuids(ds.DataSource, app);
            }

        if (!app.DataSources.IsNullOrEmpty())
            foreach (var ds in app.DataSources!)
            {
                ds.ApplicationUrl = app.AppUrl;
                ReplaceAppGuidInLinkedNamedChildDataSourceModelGuids(ds, app);
                ReplaceAppGuidInLinkedNamedDataSourceModelGuids(ds, app);
            }

        ReplaceAppGuidInList(app.Folders, app.AppGuid);
        if (app.ModelRelationships != null)
        {
            // Dynamic and static relationships are rewritten separately by their import DTO type.
            ReplaceAppGuidInList(app.ModelRelationships.OfType<DynamicModelRelationshipImportDto>(), app.AppGuid);
            ReplaceAppGuidInList(app.ModelRelationships.OfType<StaticModelRelationshipImportDto>(), app.AppGuid);
        }

        // The copy only changes the list; the entries themselves are shared with UserEntityAccess.
        ReplaceAppGuidInList(app.UserEntityAccess.ToList(), app.AppGuid);

        if (!app.DataSetModels.IsNullOrEmpty())
            foreach (var ds in app.DataSetModels!)
            {
                ReplaceAppGuidInLinkedNamedChildDataSourceModelGuids(ds, app);
                ReplaceAppGuidInLinkedNamedDataSourceModelGuids(ds, app);
            }

        ReplaceAppGuidInList(app.SecurityRules, app.AppGuid);
        ReplaceAppGuidInList(app.QuerySecurityRules, app.AppGuid);
        ReplaceAppGuidInList(app.CalculatedColumnArguments, app.AppGuid);
        // The data configs of all dashboard items are processed together, with KpiTotals named for
        // the rewrite. Null dashboards pass a null list.
        ReplaceAppGuidInList(app.Dashboards?.SelectMany(d => d.Items).Select(di => di.DataConfig).ToList(),
            app.AppGuid, nameof(DashboardItemDataConfig.KpiTotals));
        ReplaceAppGuidInList(app.CascadingFilterLinks, app.AppGuid);

        if (!app.BookmarkLinks.IsNullOrEmpty())
            foreach (var appFilterBookmark in app.BookmarkLinks!)
                ReplaceAppGuidInList(appFilterBookmark.FilterBookmarkConfigExportView.FilterBookmarkValues,
                    app.AppGuid);
        ReplaceAppGuidInList(app.Intelligents, app.AppGuid);
    }

    /// <summary>
    /// Loads one data source and its non-temporary model and generates its export form. It then
    /// sums the schema size of its ClickHouse table. It throws InvalidOperationException with a
    /// logged warning when no such model exists.
    /// </summary>
    public async Task<IOperationResult<BigIntegerWrapper>> ExportDataSourceSchemaSizeAsync(uint appId, uint dataSourceId)
    {
        var dataSource = await GetDataSource(dataSourceId);

        var dataSourceModel = await _context.DataSourceModels
            .Include(x => x.FieldList)
            .Where(x => x.DataSource == dataSource && !x.IsTemporaryModel)
            .SingleOrDefaultAsync();

        if (dataSourceModel is null)
        {
            var message = string.Format(Localization.Job_Skipped_DataSourceModel_not_found, dataSource.Id);
            _logger.LogWarning(message);

            throw new InvalidOperationException(message);
        }

        _postProcessorService.Process(dataSource.MainDataSet);

        // When the owner has a category, its DataSources collection is cleared before generation.
        if (dataSource.Owner?.DataSourceCategoryId is not null)
            dataSource.Owner.DataSources = null!;

        var dataSources = new []
        {
            await _dataSourceExportExecutor.GenerateSource(dataSource),
        };

        var exportedDataSource = dataSources[0];

        // Example: with DsPrefix P, DsGuid G and main data set Sales, the table name is PG_Sales.
        var clickhouseDataSourceName = $"{AppIdentificatorsEvaluateExtensions.DsPrefix}{exportedDataSource.DsGuid}_{exportedDataSource.MainDataSetName}";

        // The utility module is chosen by the model's module name and creates the ClickHouse data
        // source from the connection pool.
        var dataSourceUtilsModule = UtilsModuleStore.Get(dataSourceModel.UtilsModule.Name);

        var clickHouseDataSource = dataSourceUtilsModule.CreateClickhouseDataSource(clickhouseDataSourceName, _clickhouseConnectionPool);

        var record = await clickHouseDataSource.CalcSumSchemaSize();

        return new OperationResult<BigIntegerWrapper>(
            new()
            {
                oidSizeList = record
            }
        );
    }

    /// <summary>
    /// Generates the export form of one data source, writes it as a zip into memory and returns it
    /// with a name built from its access groups and depersonalization state. Missing models are
    /// handled as in ExportDataSourceSchemaSizeAsync.
    /// </summary>
    public async Task<IOperationResult<FileInformation>> ExportDataSourceAsync(uint appId, uint dataSourceId)
    {
        var query = await LoadApplications(appId);

        var dataSource = await GetDataSource(dataSourceId);

        var dataSourceModel = await _context.DataSourceModels
            .Include(x => x.FieldList)
            .Where(x => x.DataSource == dataSource && !x.IsTemporaryModel)
            .SingleOrDefaultAsync();

        if (dataSourceModel is null)
        {
            var message = string.Format(Localization.Job_Skipped_DataSourceModel_not_found, dataSource.Id);
            _logger.LogWarning(message);

            throw new InvalidOperationException(message);
        }

        _postProcessorService.Process(dataSource.MainDataSet);

        if (dataSource.Owner?.DataSourceCategoryId is not null)
            dataSource.Owner.DataSources = null!;

        var dataSources = (await _dataSourceExportExecutor.GenerateSources(
                new [] { dataSource })).ToArray();

        using var memoryStream = new MemoryStream();

        var zipImportService = new ZipExportService(_appImportService);

        // Where a permission has a SecurityUnitId, the SecurityUnit object is dropped before
        // writing, leaving only the id.
        foreach (var modelPermission in dataSources[0].ModelPermissions)
        {
            if (modelPermission.SecurityUnitId is not null)
                modelPermission.SecurityUnit = null!;
        }

        await zipImportService.WriteAsync(memoryStream, dataSources[0]);

        // Example: source Sales, app 5, read group Readers, with only a select-operation rule,
        // gives
        // DataSource_Sales_AppId_5_RL_Readers_ReadDepersonalizedEnabled_ModifyDepersonalizedDisabled.zip.
        var fileName = $"DataSource_{dataSources[0].Name}_AppId_{appId}";

        if (dataSource.ReadAccessUserGroup is not null)
            fileName += $"_RL_{dataSource.ReadAccessUserGroup.Name}";

        if (dataSource.ModifyAccessUserGroup is not null)
            fileName += $"_ML_{dataSource.ModifyAccessUserGroup.Name}";

        fileName += $"_" +
                    $"ReadDepersonalized" +
                    $"{(dataSources[0].DepersonalizationRuleIds.Any(dri => dri.OperationId == SelectOperation.Id) ? "Enabled" : "Disabled")}" +
                    $"_ModifyDepersonalized" +
                    $"{(dataSources[0].DepersonalizationRuleIds.Any(dri => dri.OperationId == ModifyOperation.Id) ? "Enabled" : "Disabled")}";

        fileName += $".zip";

        // ToArray copies the whole stream content, whatever the current position.
        return new OperationResult<FileInformation>(new ()
        {
            FileName = fileName,
            FileData = memoryStream.ToArray()
        });
    }
}
