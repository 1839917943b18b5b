/*
 * Updates an application and loads it for editing in three view shapes. On update, the
 * application's filters are collected from application filters, user filters without a group and
 * dashboard containers, then deleted in an order that depends on OfflineMode. Saving is then
 * handed to UpdateAppAndAdditionalAsync. UpdateApplicationWithDependenciesAsync runs that update
 * and, when the application has an external Guid, also duplicates its folder and updates its
 * analysis folder concurrently. Each editing loader checks access first and gathers ids,
 * hierarchical fields and related data before its transaction. It then fills the view model inside
 * ExecuteInTransactionAsync; V3 and V4 also add data source and data set graph edges and flat
 * formula related fields.
 */
namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationService : ZaldeTec.Services.Interfaces.IApplicationService
    {
        /// <summary>
        /// Replaces every filter tied to the application and saves the model's changes, returning
        /// whatever UpdateAppAndAdditionalAsync produces.
        /// </summary>
        public async Task<UpdateApplicationReturnModel> UpdateApplicationAsync(ZaldeTec.ViewModels.Application.ApplicationViewModel applicationModel, string userId)
        {
            // Only ApplicationMultipleDataSourceException is translated into a localized
            // ApplicationServiceException; any other exception propagates unchanged.
            try
            {
                // All reads, deletions and the final save run inside the single callback given to
                // ExecuteInTransactionAsync, and its result is returned to the caller.
                return await this._unitOfWork.ExecuteInTransactionAsync(async () =>
                {
                    var application = await this._unitOfWork.ApplicationRepository.GetByIdAsync(applicationModel.ApplicationId);
                    // These two results are not awaited; ToList is called on them only when they
                    // are passed to UpdateAppAndAdditionalAsync below, after the filter deletions.
                    var dataSources = this._unitOfWork.ApplicationDataSourceRepository.GetByApplication(applicationModel.ApplicationId);
                    var dataSets = this._unitOfWork.ApplicationDataSetRepository.GetByApplication(applicationModel.ApplicationId);

                    // Captures the ids of the application's currently selected own data sources
                    // and data sets before anything is changed, so the save step receives the
                    // pre-update selection.
                    var appRelatedData = new ApplicationRelatedDataViewModel
                    {
                        DataSources = await this._unitOfWork.ApplicationDataSourceRepository.GetSelectedSelfDataSourcesIdsAsync(applicationModel.ApplicationId),
                        DataSets = await this._unitOfWork.ApplicationDataSetRepository.GetSelectedSelfDataSetsIdsAsync(applicationModel.ApplicationId)

                    };


                    var filters = await this._unitOfWork.ApplicationFilterRepository.GetApplicationFiltersAsync(applicationModel.ApplicationId);
                    var userFilters = await this._unitOfWork.UserFilterRepository.GetApplicationUserFiltersWithoutGroupAsync(applicationModel.ApplicationId);
                    var containers = await this._dashboardItemRepository.GetContainersAsync(applicationModel.ApplicationId);

                    // Filter ids are gathered from three places, and a container without a filter
                    // contributes 0. Zero entries and duplicates are kept here, unlike in the
                    // editing loaders. Example: filters {5}, user filters {7}, containers with
                    // FilterId null and 9 give [5, 7, 0, 9].
                    var filtersIds = filters.Select(x => x.FilterId).Concat(userFilters.Select(f => f.FilterId)).Concat(containers.Select(x => x.FilterId ?? 0)).ToList();

                    // Both branches delete the same four sets and differ only in order, with
                    // embedded dashboard filters removed first in each. Offline mode removes the
                    // application and user filter links before the filter rows. Online mode
                    // removes the filter rows first and the links afterwards.
                    if (applicationModel.OfflineMode)
                    {
                        await this._filterCommandsRepository.DeleteEmbeddedFiltersFromDashboardItemsAsync(filtersIds);
                        await this._unitOfWork.ApplicationFilterRepository.DeleteAsync(filters);
                        await this._unitOfWork.UserFilterRepository.DeleteWithoutGroupAsync(userFilters);
                        await this._unitOfWork.FilterRepository.DeleteWithEmbeddedsAsync(filtersIds);
                    }
                    else
                    {
                        await this._filterCommandsRepository.DeleteEmbeddedFiltersFromDashboardItemsAsync(filtersIds);
                        await this._unitOfWork.FilterRepository.DeleteWithEmbeddedsAsync(filtersIds);
                        await this._unitOfWork.ApplicationFilterRepository.DeleteAsync(filters);
                        await this._unitOfWork.UserFilterRepository.DeleteWithoutGroupAsync(userFilters);
                    }

                    // SQL applications have their permitted filters cleared on the model before it
                    // is saved.
                    if (applicationModel.IsSql)
                    {
                        applicationModel.PermittedFilters = null;
                    }


                    // The callback copies OfflineMode and IsSql from the incoming model onto the
                    // database entity; its first argument and appId are ignored.
                    return await UpdateAppAndAdditionalAsync(application, applicationModel, dataSources.ToList(), dataSets.ToList(), appRelatedData, userId,
                        async (_, dbApp, appId) =>
                        {
                            // The lambda contains no await, so it finishes synchronously when
                            // UpdateAppAndAdditionalAsync invokes it.
                            dbApp.OfflineMode = applicationModel.OfflineMode;
                            dbApp.IsSql = applicationModel.IsSql;
                        });

                });
            }
            catch (ApplicationMultipleDataSourceException)
            {
                throw new ApplicationServiceException(this._localizer.GetString("Source of all data should be one"));
            }
        }

        /// <summary>
        /// Performs the same update as UpdateApplicationAsync and then synchronises the
        /// application's external folders, returning the update result.
        /// </summary>
        public async Task<DuplicatedApplicationReturnModel> UpdateApplicationWithDependenciesAsync(ApplicationViewModel applicationModel, string userId)
        {
            try
            {
                return await this._unitOfWork.ExecuteInTransactionAsync(async () =>
                {
                    // The entity is read before the update runs, so ExternalId is the value stored
                    // before UpdateApplicationAsync.
                    var application = await this._unitOfWork.ApplicationRepository.GetByIdAsync(applicationModel.ApplicationId);

                    // UpdateApplicationAsync opens its own ExecuteInTransactionAsync, so this call
                    // runs one transaction callback inside another.
                    var changedRelatedApplications = await UpdateApplicationAsync(applicationModel, userId);

                    // Folder work happens only when ExternalId holds a Guid; otherwise only the
                    // update is performed.
                    if (application.ExternalId is Guid appId)
                    {
                        // The directory service is resolved from the service provider at call time
                        // rather than held as a field.
                        var directoryService = this._serviceProvider.GetService<IDirectoryService>();
                        // Duplicates the folder identified by the external Guid for this
                        // application on behalf of the user.
                        var duplicateApplicationTask = directoryService.DuplicateFolderAsync(new UpdateDuplicateApplicationModel
                        {
                            ApplicationIdForDuplicate = applicationModel.ApplicationId,
                            FolderGuid = appId,
                            UserId = userId
                        });

                        // Pushes the model's title and description to the analysis folder keyed by
                        // the same external Guid.
                        var updateAnalyzeApplicationDirectoryTask = directoryService.UpdateAnalysisFolderAsync(new UpdateApplicationDto
                        {
                            ExternalId = appId,
                            Title = applicationModel.Title,
                            Description = applicationModel.Description
                        });

                        // Both tasks are started before this line, so they run concurrently;
                        // WhenAll waits for both and rethrows if either fails.
                        await Task.WhenAll(duplicateApplicationTask, updateAnalyzeApplicationDirectoryTask);
                    }

                    return changedRelatedApplications;
                });
            }
            catch (ApplicationMultipleDataSourceException)
            {
                throw new ApplicationServiceException(this._localizer.GetString("Source of all data should be one"));
            }
        }

        /// <summary>
        /// Builds the editing view of an application after an access check, combining repository
        /// reads, variable relations and hierarchy data.
        /// </summary>
        public async Task<ApplicationViewModel> GetApplicationForEditingAsync(int applicationId, string userId)
        {
            var applicationViewModel = new ApplicationViewModel();

            applicationViewModel.ApplicationId = applicationId;

            var applicationInfo = await this._unitOfWork.ApplicationRepository.GetApplicationInfoByIdAsync(applicationViewModel.ApplicationId);

            // Access is checked before any further reads, so an unauthorised caller triggers none
            // of the later queries.
            CheckAccess(applicationInfo, userId);

            var mapper = AppMapper.CreateMappings();

            // ApplicationFilterRepositoryModel carries the application id in its FilterId
            // property. The data source and data set id results here are not awaited and are
            // converted with ToArray when passed to GetHierarchicalFieldsAsync.
            var dids = this._unitOfWork.ApplicationDataSourceRepository.GetBasicIdsByApplication(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModel.ApplicationId
            });
            var sids = this._unitOfWork.ApplicationDataSetRepository.GetBasicIdsByApplication(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModel.ApplicationId
            });

            var outerContainersFields =
                await this._dashboardItemRepository.GetContainersFieldsByApplicationAsync(new ApplicationFilterRepositoryModel
                {
                    FilterId = applicationViewModel.ApplicationId
                });

            // Defaults to empty, so an application without variables yields an empty
            // ExportedVariableUsages list.
            IEnumerable<VariableRelationsApp> exportVariables = [];

            var variablesId = await this._expressionsRepository.GetVariablesIdByApplicationAsync(applicationViewModel.ApplicationId);

            if (variablesId.Count > 0)
            {
                var variables = await this._relationsReaderFilters.GetAllRelationsVariableToDataSetByIEnumerable(variablesId);


                // Variables with at least one measure relation count as exported, and their ids
                // are excluded from the field lookup below. Example: variable ids {1, 2, 3} where
                // only 2 has measure relations give exported {2}. Fields are then fetched for {1,
                // 3}, and the result is all three variables followed by those fields.
                var exportedVariablesIds = variables.Where(v => v.MeasureRelationIds.Count > 0).Select(x => x.OriginalId).ToHashSet();

                var fields = await this._relationsReaderFilters.GetAllRelationsFieldToDataSetByNotMeasureRelationsVariablesId(variablesId.Except(exportedVariablesIds));

                exportVariables = variables.Concat(fields);
            }

            // Unlike the V3 and V4 loaders, this call also passes the variable ids as a set.
            var (hierarchicalFields, unusedHierarchyFields, dataSourceModels) = await GetHierarchicalFieldsAsync(applicationViewModel.ApplicationId, dids.ToArray(), sids.ToArray(), variablesId.ToHashSet());

            // Everything that fills the view model from here on runs inside one transaction
            // callback.
            await this._unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                // Collects the ids of expressions that reference the hierarchical fields' original
                // ids, deduplicated into a set.
                applicationViewModel.RelatedExpressionIds = (await this._expressionsRepository.GetExpressionIdsByHierarchyFieldsAsync(hierarchicalFields.Select(x => x.OriginalId))).ToHashSet();

                GetSpecificAdditionalFields(applicationViewModel);

                // Maps applicationInfo onto the existing view model instance, after
                // GetSpecificAdditionalFields has already run on it.
                mapper.Map(applicationInfo, applicationViewModel);

                applicationViewModel.ApplicationPermissions =
                    await this._unitOfWork.ApplicationPermissionsRepository.GetApplicationPermissionsAsync(
                        applicationViewModel.ApplicationId);

                applicationViewModel.ApplicationParameters = await this._unitOfWork.ApplicationDataSourceParameterRepository.GetBasicIdsByApplicationAsync(applicationViewModel.ApplicationId);

                applicationViewModel.Dashboards = await this._unitOfWork.DashboardRepository.GetApplicationDashboardConfigurationsListAsync(applicationViewModel.ApplicationId, userId);

                var filters =
                    await this._unitOfWork.ApplicationFilterRepository.GetApplicationFiltersAsync(applicationViewModel
                        .ApplicationId);

                var userFilters =
                    await this._unitOfWork.UserFilterRepository.GetApplicationUserFiltersWithoutGroupAsync(applicationViewModel
                        .ApplicationId);

                var containerDashboardItems =
                    await this._unitOfWork.DashboardItemCommandsRepository.GetDashboardItemContainersByApplicationIdAsync(applicationViewModel
                        .ApplicationId);


                // Zero ids are dropped here, so containers without a filter contribute nothing.
                // Example: filters {5}, user filters {7} and containers {null, 9} give [5, 7, 9].
                var filterIds = filters.Select(x => x.FilterId).Concat(userFilters.Select(x => x.FilterId)).Concat(containerDashboardItems.Select(f => f.FilterId ?? 0)).Where(x => x != 0).ToArray();

                // Loads the view's filters using the combined id list.
                await GetViewFiltersAsync(applicationViewModel, filterIds);


                // Data source and data set ids are read again inside the transaction rather than
                // reusing the earlier results.
                applicationViewModel.ApplicationDataSources = await this._unitOfWork.ApplicationDataSourceRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
                {
                    FilterId = applicationViewModel.ApplicationId
                });

                applicationViewModel.ApplicationDataSets = await this._unitOfWork.ApplicationDataSetRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
                {
                    FilterId = applicationViewModel.ApplicationId
                });

                applicationViewModel.SpecificSchemaItems = await GetApplicationSpecificSchemaItemsAsync(applicationViewModel.ApplicationId, dataSourceModels);

                applicationViewModel.OuterContainersFields = outerContainersFields.ToList();

                // The ambiguity check receives only data source models whose KeyMembers list is
                // non-empty.
                applicationViewModel.Haveambiguousdatasources = CheckDataSourcesKeyMembersAmbiguity(applicationViewModel.ApplicationDataSources, dataSourceModels.Where(x => x.KeyMembers is { Count: > 0 }).ToList());

                // The deferred concatenation of variables and fields is materialised here.
                applicationViewModel.ExportedVariableUsages = exportVariables.ToList();

                applicationViewModel.HierarchicalFields = hierarchicalFields.ToList();

                applicationViewModel.UnusedHierarchyFields = unusedHierarchyFields.ToList();

            });


            return applicationViewModel;
        }
        /// <summary>
        /// Builds the V3 editing view. It adds per-dashboard edit rights, flat formula related
        /// fields and the data source and data set graph to what the first loader returns.
        /// </summary>
        public async Task<ApplicationViewModelV3> GetApplicationForEditingV3Async(int applicationId, string userId)
        {
            var applicationViewModelV3 = new ApplicationViewModelV3
            {
                ApplicationId = applicationId
            };

            var applicationInfo = await _unitOfWork.ApplicationRepository
                .GetApplicationInfoByIdAsync(applicationViewModelV3.ApplicationId);

            CheckAccess(applicationInfo, userId);

            // Permissions are loaded through GetApplicationPermissionsAsync, outside the
            // transaction, right after the access check.
            applicationViewModelV3.ApplicationPermissions = await GetApplicationPermissionsAsync(applicationId);

            var mapper = AppMapper.CreateMappings();

            var applicationDataSourceIds = await _unitOfWork.ApplicationDataSourceRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModelV3.ApplicationId
            });

            var applicationDataSetIds = await _unitOfWork.ApplicationDataSetRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModelV3.ApplicationId
            });

            var outerContainersFields = await _dashboardItemRepository.GetContainersFieldsByApplicationAsync(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModelV3.ApplicationId
            });

            // No variable ids are passed here, unlike the first loader.
            var (hierarchicalFields, unusedHierarchyFields, dataSourceModels) = await GetHierarchicalFieldsAsync(applicationViewModelV3.ApplicationId, applicationDataSourceIds.ToArray(), applicationDataSetIds.ToArray());

            // For every clone field and every excluded field, one key is produced per entry of
            // LookupFlatFormulaFieldKeys by replacing DataSetFieldKey in its FlatDataKey. Example:
            // 2 fields and 3 lookup keys give 6 strings.
            var relatedFields = hierarchicalFields.Select(x => x.CloneField)
               .Concat(hierarchicalFields.SelectMany(x => x.SpecificHierarchyFieldModel.ExcludedFields))
               .SelectMany(x => Enums.LookupFlatFormulaFieldKeys.Select(lk => x.FlatDataKey.Replace(FieldFormulaFlatData.DataSetFieldKey, lk)))
               .ToArray();
            ApplicationFlatFormulaRelatedFieldViewModel[] flatFormulaRelatedFields = [];

            // The repository is queried only when at least one key was built; otherwise the
            // related fields stay an empty array.
            if (relatedFields.Length > 0)
            {
                flatFormulaRelatedFields = await _relationsReaderFilters.GetFlatFormulaRelatedFieldsAsync(relatedFields);
            }

            // Same exported-variable logic as the first loader: variables with measure relations,
            // followed by field relations for the remaining variable ids.
            IEnumerable<VariableRelationsApp> exportVariables = [];

            var variablesId = await this._expressionsRepository.GetVariablesIdByApplicationAsync(applicationViewModelV3.ApplicationId);

            if (variablesId.Count > 0)
            {
                var variables = await this._relationsReaderFilters.GetAllRelationsVariableToDataSetByIEnumerable(variablesId);


                var exportedVariablesIds = variables.Where(v => v.MeasureRelationIds.Count > 0).Select(x => x.OriginalId).ToHashSet();

                var fields = await this._relationsReaderFilters.GetAllRelationsFieldToDataSetByNotMeasureRelationsVariablesId(variablesId.Except(exportedVariablesIds));

                exportVariables = variables.Concat(fields);
            }

            await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                applicationViewModelV3.RelatedExpressionIds = (await _expressionsRepository.GetExpressionIdsByHierarchyFieldsAsync(hierarchicalFields.Select(x => x.OriginalId))).ToHashSet();

                GetSpecificAdditionalFields(applicationViewModelV3);

                mapper.Map(applicationInfo, applicationViewModelV3);

                var parameterIds = await _unitOfWork.ApplicationDataSourceParameterRepository.GetBasicIdsByApplicationAsync(applicationViewModelV3.ApplicationId);

                applicationViewModelV3.ApplicationParameters = parameterIds.ToArray();

                // Each dashboard gets CanEdit from the CheckAccess overload that takes the user
                // id, the public flag and the owner id.
                applicationViewModelV3.Dashboards = (await _unitOfWork.DashboardRepository.GetApplicationDashboardConfigurationsListAsync(applicationViewModelV3.ApplicationId, userId)).
                        Select(x => new DashboardListItemViewModelV3 { DashboardId = x.DashboardId, DashboardName = x.DashboardName, OwnerId = x.OwnerId, IsPublic = x.IsPublic, CanEdit = CheckAccess(userId, x.IsPublic, x.OwnerId), ContextKey = x.ContextKey }).ToList();

                var filters =
                    await _unitOfWork.ApplicationFilterRepository.GetApplicationFiltersAsync(applicationViewModelV3
                        .ApplicationId);

                var userFilters =
                    await _unitOfWork.UserFilterRepository.GetApplicationUserFiltersWithoutGroupAsync(applicationViewModelV3
                        .ApplicationId);

                var containerDashboardItems =
                    await _unitOfWork.DashboardItemCommandsRepository.GetDashboardItemContainersByApplicationIdAsync(applicationViewModelV3
                        .ApplicationId);

                // Zero ids from containers without a filter are removed before the view filters
                // are loaded.
                var filterIds = filters.Select(x => x.FilterId).Concat(userFilters.Select(x => x.FilterId)).Concat(containerDashboardItems.Select(f => f.FilterId ??
                    0)).Where(x => x != 0).ToArray();

                await GetViewFiltersAsync(applicationViewModelV3, filterIds);

                // These ids are reread inside the transaction, while the ambiguity check and graph
                // queries below use the ids read before it.
                var dataSourcesIds = await _unitOfWork.ApplicationDataSourceRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
                {
                    FilterId = applicationViewModelV3.ApplicationId
                });

                var dataSetsIds = await _unitOfWork.ApplicationDataSetRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
                {
                    FilterId = applicationViewModelV3.ApplicationId
                });

                applicationViewModelV3.ApplicationDataSources = dataSourcesIds.ToArray();

                applicationViewModelV3.ApplicationDataSets = dataSetsIds.ToArray();

                applicationViewModelV3.SpecificSchemaItems = await GetApplicationSpecificSchemaItemsAsync(applicationViewModelV3.ApplicationId, dataSourceModels);

                applicationViewModelV3.OuterContainersFields = outerContainersFields.ToArray();

                applicationViewModelV3.Haveambiguousdatasources = CheckDataSourcesKeyMembersAmbiguity(applicationDataSourceIds, dataSourceModels.Where(x => x.KeyMembers is { Count: > 0 }).ToList());

                applicationViewModelV3.ExportedVariableUsages = exportVariables.ToArray();

                applicationViewModelV3.HierarchicalFields = hierarchicalFields;

                applicationViewModelV3.UnusedHierarchyFields = unusedHierarchyFields;

                // Builds one node per data source. For each relation end in ToRelation the edge
                // points to the relation's Target node, and for FromRelation to its Source node.
                // IsTarget records whether that end is the relation's Target.
                applicationViewModelV3.DataSources = _nodeRelationCommandsRepository
                    .GetBasicDataSourcesEdges([.. applicationDataSourceIds])
                    .Select(x => new DataSourceNodeViewModelV3
                    {
                        Id = x.Id,
                        Relations = x.ToRelation
                             .Select(q => new DataSourceEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Target.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })
                             .Concat(x.FromRelation.Select(q => new DataSourceEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Source.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })).ToArray()
                    })
                    .ToArray();

                // Data set edges come from a repository resolved through GetInJectable. Id is the
                // data set's relation node id, DataSetId is the data set's own id, and
                // DataSourceParameterId is null when no parameter is attached.
                applicationViewModelV3.DataSets = _unitOfWork.GetInJectable<ZaldeTec.Repositories.Contracts.nodeRelation.INodeRelationCommandsRepository>()
                   .GetDataSetEdgesByDataSourceIds([.. applicationDataSourceIds]).Select(x => new DataSetNodeViewModelV3
                   {
                       Id = x.RelationNode!.Id,
                       DataSetId = x.Id,
                       DataSourceParameterId = x.DataSourceParameter?.Id,
                       Relations = x.ToRelation
                            .Select(q => new DataSetEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Target.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })
                            .Concat(x.FromRelation.Select(q => new DataSetEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Source.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })).ToArray()
                   }).ToArray();

                // Copies the flat formula results into the view model's collection.
                applicationViewModelV3.FlatFormulaRelatedFields = [.. flatFormulaRelatedFields];
            });

            return applicationViewModelV3;
        }
        /// <summary>
        /// Builds the V4 editing view with the V5 mappings and parameterless hierarchy fields. It
        /// skips filters, parameters, variables and related expression ids, and reuses the data
        /// source and data set ids read before the transaction.
        /// </summary>
        public async Task<ApplicationViewModelV4> GetApplicationForEditingV4Async(int applicationId, string userId)
        {
            var applicationViewModelV4 = new ApplicationViewModelV4
            {
                ApplicationId = applicationId
            };

            var applicationInfo = await _unitOfWork.ApplicationRepository
                .GetApplicationInfoByIdAsync(applicationViewModelV4.ApplicationId);

            CheckAccess(applicationInfo, userId);

            applicationViewModelV4.ApplicationPermissions = await GetApplicationPermissionsAsync(applicationId);

            var mapper = AppMapper.CreateMappingsV5();

            var applicationDataSourceIds = await _unitOfWork.ApplicationDataSourceRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModelV4.ApplicationId
            });

            var applicationDataSetIds = await _unitOfWork.ApplicationDataSetRepository.GetBasicIdsByApplicationAsync(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModelV4.ApplicationId
            });

            var outerContainersFields = await _dashboardItemRepository.GetContainersFieldsByApplicationAsync(new ApplicationFilterRepositoryModel
            {
                FilterId = applicationViewModelV4.ApplicationId
            });

            // parameterLessFields set to true is the only difference in this call from the V3
            // loader.
            var (hierarchicalFields, unusedHierarchyFields, dataSourceModels) = await GetHierarchicalFieldsAsync(applicationViewModelV4.ApplicationId, applicationDataSourceIds.ToArray(), applicationDataSetIds.ToArray(), parameterLessFields: true);

            // Same key expansion as in V3: one key per clone or excluded field and per lookup key.
            var relatedFields = hierarchicalFields.Select(x => x.CloneField)
               .Concat(hierarchicalFields.SelectMany(x => x.SpecificHierarchyFieldModel.ExcludedFields))
               .SelectMany(x => Enums.LookupFlatFormulaFieldKeys.Select(lk => x.FlatDataKey.Replace(FieldFormulaFlatData.DataSetFieldKey, lk)))
               .ToArray();
            ApplicationFlatFormulaRelatedFieldViewModel[] flatFormulaRelatedFields = [];

            // Skips the repository call when there are no keys, leaving an empty array.
            if (relatedFields.Length > 0)
            {
                flatFormulaRelatedFields = await _relationsReaderFilters.GetFlatFormulaRelatedFieldsAsync(relatedFields);
            }

            // Only mapping, dashboards, ids, schema items, hierarchy data and graph edges are
            // filled inside this transaction.
            await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                // Unlike the other loaders, no GetSpecificAdditionalFields call precedes this
                // mapping.
                mapper.Map(applicationInfo, applicationViewModelV4);

                // CanEdit is computed per dashboard from the user id, the public flag and the
                // owner id, as in V3.
                applicationViewModelV4.Dashboards = (await _unitOfWork.DashboardRepository.GetApplicationDashboardConfigurationsListAsync(applicationViewModelV4.ApplicationId, userId)).
                        Select(x => new DashboardListItemViewModelV3 { DashboardId = x.DashboardId, DashboardName = x.DashboardName, OwnerId = x.OwnerId, IsPublic = x.IsPublic, CanEdit = CheckAccess(userId, x.IsPublic, x.OwnerId), ContextKey = x.ContextKey }).ToList();

                applicationViewModelV4.ApplicationDataSources = applicationDataSourceIds.ToArray();

                applicationViewModelV4.ApplicationDataSets = applicationDataSetIds.ToArray();

                applicationViewModelV4.SpecificSchemaItems = await GetApplicationSpecificSchemaItemsAsync(applicationViewModelV4.ApplicationId, dataSourceModels);

                applicationViewModelV4.OuterContainersFields = outerContainersFields.ToArray();

                // The ambiguity check uses the data source ids read before the transaction,
                // together with the models that have key members.
                applicationViewModelV4.Haveambiguousdatasources = CheckDataSourcesKeyMembersAmbiguity(applicationDataSourceIds, dataSourceModels.Where(x => x.KeyMembers is { Count: > 0 }).ToList());

                applicationViewModelV4.HierarchicalFields = hierarchicalFields;

                applicationViewModelV4.UnusedHierarchyFields = unusedHierarchyFields;

                // Same node construction as V3: ToRelation ends point at the relation's Target
                // node, FromRelation ends at its Source node.
                applicationViewModelV4.DataSources = _nodeRelationCommandsRepository
                    .GetBasicDataSourcesEdges([.. applicationDataSourceIds])
                    .Select(x => new DataSourceNodeViewModelV3
                    {
                        Id = x.Id,
                        Relations = x.ToRelation
                             .Select(q => new DataSourceEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Target.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })
                             .Concat(x.FromRelation.Select(q => new DataSourceEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Source.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })).ToArray()
                    })
                    .ToArray();

                // Data set nodes are built as in V3, keyed by relation node id with the data set
                // id and optional parameter id.
                applicationViewModelV4.DataSets = _unitOfWork.GetInJectable<ZaldeTec.Repositories.Contracts.nodeRelation.INodeRelationCommandsRepository>()
                   .GetDataSetEdgesByDataSourceIds([.. applicationDataSourceIds]).Select(x => new DataSetNodeViewModelV3
                   {
                       Id = x.RelationNode!.Id,
                       DataSetId = x.Id,
                       DataSourceParameterId = x.DataSourceParameter?.Id,
                       Relations = x.ToRelation
                            .Select(q => new DataSetEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Target.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })
                            .Concat(x.FromRelation.Select(q => new DataSetEdgeViewModelV3 { Id = q.NodeRelation!.Id, ToId = q.NodeRelation.Source.RelationNode!.Id, IsTarget = q.NodeRelation!.Target == q })).ToArray()
                   }).ToArray();

                applicationViewModelV4.FlatFormulaRelatedFields = [.. flatFormulaRelatedFields];
            });

            return applicationViewModelV4;
        }
    }
}
