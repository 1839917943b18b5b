/*
 * Duplicates an application together with its datasets, dashboards, variables, bookmarks and
 * section access tables, then remaps every copied reference onto the ids of the duplicated
 * objects. Dataset bulk duplication and the source application's section access lookup run
 * concurrently, and the results are merged into a new application built from the source.
 * Dashboards whose datasets or hierarchy cannot be resolved in the duplication result are dropped.
 * Saving happens in stages, because later steps need database ids issued by earlier commits: first
 * the application graph, then extra expressions and datasets, then section access tables, and
 * finally rewritten calendar field references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.NewDataSource;
using ZaldeTec.Core.SerializationTypes.NewDataSource.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Exceptions;
using ZaldeTec.Models;
using ZaldeTec.Models.Users;
using ZaldeTec.Core.Guards;
using ZaldeTec.Core.Services;
using ZaldeTec.Core.Services.CacheKeys;
using ZaldeTec.Core.Validators.Properties.PropertyValues;
using ZaldeTec.Core.Validators.Properties.TypeValues;
using ZaldeTec.Core.Validators.Properties.ValueRanges;
using ZaldeTec.Core.Validators.Properties.Whitelists;
using ZaldeTec.FilterOperators.Helpers;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.DataSourceLimitations;
using ZaldeTec.Services.ApplicationServices.ApplicationTasks.Duplication.DashboardItems.Helpers;
using ZaldeTec.Services.ApplicationServices.ApplicationTasks.Duplication.DataSets.Helpers;
using ZaldeTec.Services.ApplicationServices.Helpers;
using ZaldeTec.Services.Helpers;
using ZaldeTec.Services.Helpers.ExpressionSerializer;
using ZaldeTec.Utilities;
using ZaldeTec.Utilities.Caches;
using ZaldeTec.Utilities.Extensions;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.DataSetField;
using ZaldeTec.ViewModels.DataConfigs.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLines;
using ZaldeTec.Core.Operations;
using ZaldeTec.Data.CollectionRepositories;
using ZaldeTec.Services.ApplicationServices.Ai.Operations;
using ZaldeTec.Models.DataSourceLimitations.DataSetFieldLimitations;
using ZaldeTec.Services.ApplicationServices.Ai.Helpers;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationService : IApplicationService
    {
        /// <summary>
        /// Duplicate an application by rewriting all relevant application model fields such that new ID's for all models are issued.
        /// </summary>
        /// <param name="isAdminApi">Indicates, if this request is from a Admin API request or not.</param>
        /// <returns>Returns the duplicated application.</returns>
        public async Task<Application> DuplicateApplicationAsync(DuplicatingApplicationViewModel model, Application sourceApplication, string userId, bool isAdminApi, CancellationToken cToken)
        {
            // A compile-time constant (interpolated from nameof values) used as the prefix of
            // every trace entry this method writes.
            const string logName = $"{nameof(ApplicationService)}.{nameof(DuplicateApplicationAsync)}";

            _logger.LogTrace("[{logName}] Start", logName);

            // Measures the whole duplication; the elapsed milliseconds are logged just before
            // returning.
            var sw = Stopwatch.StartNew();

            Dictionary<int, Dashboard> origIdToNewDashboardMap = null;
            List<Dashboard> duplicatedChildrenDashboards = new List<Dashboard>();
            // Keyed by original expression id, so an expression reached through several dashboards
            // on the same dataset is stored once.
            var expressionsPublicMapping = new Dictionary<int, (Expression expression, bool wasPublic)>();
            var datasetsMapping = new Dictionary<int, DataSet>();
            var newCalendarFields = new Dictionary<int, DataSetField>();

            // Retrieve data in parallel
            var duplicateDataSetsTask = _dataSetService.BulkDuplicateDataSetsAsync(model.SourceApplicationId, model.DuplicateDataSetsOption == DuplicateDateSetsType.AllDataSets, cToken);
            // The section access query gets its own DbContext from the factory so it does not
            // share _context with the dataset duplication running at the same time, since an EF
            // Core DbContext must not be used by concurrent operations.
            var sectionAccessTablesTask = Task.Run(async () =>
            {
                var dbContext = DbContextFactory.GetApplicationDbContext();
                using (var unitOfWorkSectionAccess = UnitOfWorkFactory.GetSectionAccessUnitOfWork(dbContext))
                {
                    // The repository returns a wrapper; its Result property holds the section
                    // access tables of the source application.
                    return (await unitOfWorkSectionAccess.SectionAccessTables.GetSectionAccessByApplicationIdAsync(model.SourceApplicationId)).Result;
                }
            }, cToken);

            await Task.WhenAll(duplicateDataSetsTask, sectionAccessTablesTask);
            var duplicateDataSetsResult = duplicateDataSetsTask.Result;
            var sectionAccessTablesResult = sectionAccessTablesTask.Result;
            // A failure reported inside the duplication result is rethrown here, before anything
            // of the new application is built or saved.
            if (duplicateDataSetsResult.Exception != null)
                throw duplicateDataSetsResult.Exception;
            // Materialised once so the Count check and the later id projection do not enumerate
            // the source twice.
            var sectionAccessTables = sectionAccessTablesResult.ToList();

            // Create duplicated application with its datasets and dashboards

            var dashboardIds = sourceApplication.Dashboards.Select(d => d.Id).ToList();

            var duplicatedApplication = this.BuildDuplicatedApplication(model, sourceApplication, userId, isAdminApi);
            // The dataset-related collections of the built application are replaced by the outcome
            // of the bulk dataset duplication.
            duplicatedApplication.DataSets = duplicateDataSetsResult.Result.Items.Select(x => x.DataSet).ToList();
            duplicatedApplication.DataSetCollections = duplicateDataSetsResult.Result.DataSetCollections.ToList();
            duplicatedApplication.DataSetVariables = duplicateDataSetsResult.Result.DataSetVariables.ToList();
            duplicatedApplication.DataSetFieldsHierarchies = duplicateDataSetsResult.Result.DataSetFieldsHierarchies;
            newCalendarFields = duplicateDataSetsResult.Result.NewCalendarFields;
            duplicatedApplication.SlicerSchemeTemplates = duplicateDataSetsResult.Result.SlicerTemplates;
            FakeRemovedData(duplicatedApplication, dashboardIds);
            foreach (var duplicatedDs in duplicatedApplication.DataSets)
            {
                // Copies each duplicated dataset's SearchName from its duplication item, looked up
                // by the new dataset id; datasets with no matching item keep their current
                // SearchName.
                if (duplicateDataSetsResult.Result.Items.ToDictionary(x => x.DataSet.Id, x => x.SearchName).TryGetValue(duplicatedDs.Id, out var searchName))
                {
                    duplicatedDs.SearchName = searchName;
                }
            }

            // Flattens the per-dataset mappings into single lookups from original hierarchy id and
            // original slicer template id to their new ids.
            var hierarchyMappings = duplicateDataSetsResult.Result.Items.SelectMany(x => x.DataSetHierarchyMapping).ToDictionary();
            var slicerTemplatesMapping = duplicateDataSetsResult.Result.Items.SelectMany(x => x.SlicerTemplatesMapping).ToDictionary();

            // One map is passed to every DuplicateBookmarks call, so it gathers bookmark copies
            // across all dashboards.
            var origIdToNewBookmarkMap = new Dictionary<int, FilterBookmark>();
            // Iterates over a snapshot because dashboards are removed from the collection inside
            // the loop, which would otherwise invalidate the enumerator.
            foreach (var dashboard in duplicatedApplication.Dashboards.ToList())
            {
                // SingleOrDefault throws if two duplication items report the same
                // ExistingDataSetId.
                var duplicationItem = duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.ExistingDataSetId == dashboard.DataSetId);
                var duplicationItemForData = duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.ExistingDataSetId == dashboard.DataSetForDataId);
                // A dashboard is dropped when its main dataset has no duplication item, was
                // removed, or is absent from the new application; when its data dataset was
                // removed or is absent; or when its hierarchy has no mapping.
                if (duplicationItem == null
                    || duplicationItem.WasDataSetRemoved == true
                    || !duplicatedApplication.DataSets.Any(y => y.Id == duplicationItem.DataSet.Id)
                    || (duplicationItemForData != null && duplicationItemForData.WasDataSetRemoved)
                    || (dashboard.DataSetForDataId.HasValue && !duplicatedApplication.DataSets.Any(y => y.Id == duplicationItemForData.DataSet.Id))
                    || (dashboard.HierarchyId.HasValue && !hierarchyMappings.ContainsKey(dashboard.HierarchyId.Value))
                    )
                {
                    duplicatedApplication.Dashboards.Remove(dashboard);
                    continue;
                }
                // Only a duplicated dataset changes the dashboard's DataSetId; otherwise it keeps
                // pointing at the original dataset. Example: dataset 10 duplicated as 42 gives
                // DataSetId 42.
                if (duplicationItem.WasDataSetDuplicated)
                {
                    dashboard.DataSetId = duplicationItem.DataSet.Id;
                    // expressions that use public fields and were uploaded by other user than the changing user has to be detached from the orig dataset and attached to the new dataset
                    foreach (var expression in duplicationItem.PublicExpressionsUploadedByOtherUsers)
                    {
                        // Collected here and inserted after the first commit, then handed to
                        // SwitchDependentPrivateExpressionOwnershipAsync.
                        expressionsPublicMapping[expression.Id] = expression;
                    }
                }
                // The data dataset is remapped under the same rule as the main dataset, only when
                // it was duplicated.
                if (dashboard.DataSetForDataId.HasValue
                    && duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.ExistingDataSetId == dashboard.DataSetForDataId.Value)?.WasDataSetDuplicated == true)
                {
                    dashboard.DataSetForDataId = duplicationItemForData.DataSet.Id;
                }
                if (dashboard.HierarchyId.HasValue)
                {
                    // The indexer cannot miss here, because dashboards whose hierarchy is not in
                    // the mapping were removed above.
                    dashboard.HierarchyId = hierarchyMappings[dashboard.HierarchyId.Value];
                }
                foreach (var layout in dashboard.Layouts)
                {
                    foreach (var cell in layout.Cells)
                    {
                        // Slicer template ids without a mapping are left unchanged.
                        if (cell.DashboardItem.SlicerTemplateId is not null && slicerTemplatesMapping.TryGetValue(cell.DashboardItem.SlicerTemplateId.Value, out var newSlicerTemplateId))
                            cell.DashboardItem.SlicerTemplateId = newSlicerTemplateId;
                    }
                }

                if (dashboard.FilterBookmarks != null)
                {
                    // The bookmark collection is replaced by the copies returned for it;
                    // dashboards are processed one after another.
                    dashboard.FilterBookmarks = await this.DuplicateBookmarks(dashboard.FilterBookmarks, origIdToNewBookmarkMap);
                }
            }

            // Holds the expression built for a values-type variable; after the loop it carries the
            // last one built, and it is assigned to every values-type variable further down.
            Expression variableValuesDataExpression = null;
            foreach (var variable in duplicatedApplication.DataSetVariables)
            {
                // VariableValuesData is needed later on
                if (variable.Type == DataSetVariable.ValuesType)
                {
                    // The expression links to the variable dataset's field named Value. Its name
                    // joins the variable name with a hash of that field's id, for example
                    // Var_Region_ followed by the hash.
                    var clickhouseLinkedField = duplicatedApplication.DataSets.SingleOrDefault(x => x.Id == variable.DataSetId).Fields.First(x => x.Name == nameof(VariableDataValues.Value));
                    variableValuesDataExpression = new Expression
                    {
                        IsPublic = false,
                        Name = $"Var_{variable.Name}_{_expressionHasher.ComputeExpressionHash(clickhouseLinkedField.Id.ToString(), null)}",
                        Type = ExpressionType.Linage,
                        Root = new ExpressionRoot { Type = ResultType.NUMERIC, Value = ExpressionType.Linage.ToString() },
                        LinkedFieldsReferences = new List<ExpressionFieldReference> { new ExpressionFieldReference { Position = 0, LinkedFieldId = clickhouseLinkedField.Id } },
                        NestedExpressionReferences = new List<NestedExpressionReference>()
                    };
                }

                // Matches on the duplicated dataset id, not on ExistingDataSetId, because the
                // variable already points at the new dataset.
                var duplicationItem = duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.DataSet.Id == variable.DataSetId);
                // Remap reset triggers
                var resetTriggers = new List<DataSetVariableResetTrigger>();
                // Each trigger is expanded into one entry per level whose hierarchy and level both
                // have mappings; anything unmapped is dropped. Example: hierarchy 5 with levels 7
                // and 8, where only level 7 maps, gives one trigger holding the new ids for 5 and
                // 7.
                foreach (var trigger in variable.ResetTriggers)
                    if (duplicationItem != null && duplicationItem.DataSetFieldsHierarchiesMapping.TryGetValue(trigger.HierarchyId, out var newHierarchy))
                        foreach (var level in trigger.Levels)
                            if (duplicationItem.DataSetHierarchyLevelsMapping.TryGetValue(level.HierarchyLevelId, out var newLevel))
                                resetTriggers.Add(new() { HierarchyId = newHierarchy.Id, HierarchyLevelId = newLevel.Id });
                variable.ResetTriggers = resetTriggers;
                // Map let expression ids
                var newMapping = new Dictionary<int, Expression>(); ;
                // Keys stay the original ids and values become the mapped expressions; entries
                // with no mapping are left out.
                foreach (var item in variable.LetExpressionMapping)
                    if (duplicationItem != null && duplicationItem.LetExpressionMapping.TryGetValue(item.Key, out var newExpr))
                        newMapping[item.Key] = newExpr;
                variable.LetExpressionMapping = newMapping;
            }

            // The first commit assigns database ids to the application and its graph, which the
            // section access copy and dashboard linking below need.
            _context.Applications.Add(duplicatedApplication);
            await _unitOfWork.CommitAsync();           

            // Added in a second commit, after the application and its datasets exist.
            _context.PibiExpressions.AddRange(expressionsPublicMapping.Values.Select(x => x.expression));
            if (variableValuesDataExpression != null)
                _context.PibiExpressions.Add(variableValuesDataExpression);
            _context.DataSets.AddRange(datasetsMapping.Values);
            await _unitOfWork.CommitAsync();

            // Ownership transfer, section access copying and calendar field rewriting run only
            // when at least one dashboard survived.
            if (duplicatedApplication.Dashboards.Any())
            {
                // Move dimension and measure ownership to duplicated datasets
                await this.SwitchDependentPrivateExpressionOwnershipAsync(expressionsPublicMapping);
                // Assigned after the second commit, so these changes are saved by a later commit
                // (at the latest the final one).
                if(variableValuesDataExpression != null)
                    foreach (var variable in duplicatedApplication.DataSetVariables)
                        if(variable.Type == DataSetVariable.ValuesType)
                            variable.VariableValuesData = variableValuesDataExpression;

                if (sectionAccessTables.Count > 0)
                {
                    var ids = sectionAccessTables.Select(x => x.Id).ToArray();
                    // Loaded without tracking, together with relationships and field mappings, so
                    // that resetting Id to 0 and calling AddRange inserts the tables as new rows
                    // under the new application.
                    var sectionAccessTablesToCommit = await _sectionAccessTableRepository.QueryNoTracking
                        .Include(x => x.Relationships).ThenInclude(x => x.FieldMappings)
                        .Where(x => ids.Contains(x.Id))
                        .ToListAsync();
                    NotFoundGuard.NotNull(sectionAccessTablesToCommit);
                    foreach (var sectionTable in sectionAccessTablesToCommit)
                    {
                        sectionTable.Id = 0;
                        sectionTable.ApplicationId = duplicatedApplication.Id;
                        // Access dataset ids are remapped first through datasetsMapping, otherwise
                        // through the duplication result, and only when that dataset was
                        // duplicated; a shared dataset keeps its original id.
                        if (datasetsMapping.TryGetValue(sectionTable.AccessDataSetId, out var newAccessDataset))
                        {
                            sectionTable.AccessDataSetId = newAccessDataset.Id;
                        }
                        else
                        {
                            var absoluteMapping = duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.ExistingDataSetId == sectionTable.AccessDataSetId);
                            if (absoluteMapping != null && absoluteMapping.WasDataSetDuplicated == true)
                                sectionTable.AccessDataSetId = absoluteMapping.DataSet.Id;
                        }

                        // Accessed dataset ids follow the same two-step rule as access dataset
                        // ids.
                        if (datasetsMapping.TryGetValue(sectionTable.AccessedDataSetId, out var newAccessedDataset))
                        {
                            sectionTable.AccessedDataSetId = newAccessedDataset.Id;
                        }
                        else
                        {
                            var absoluteMapping = duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.ExistingDataSetId == sectionTable.AccessedDataSetId);
                            if (absoluteMapping != null && absoluteMapping.WasDataSetDuplicated == true)
                                sectionTable.AccessedDataSetId = absoluteMapping.DataSet.Id;
                        }
                        foreach (var relation in sectionTable.Relationships)
                        {
                            foreach (var mapping in relation.FieldMappings)
                            {
                                // A field id is rewritten only when a duplicated item knows it;
                                // SingleOrDefault throws if more than one item matches.
                                if (duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.WasDataSetDuplicated && x.DataSetFieldsMappingInverse.ContainsKey(mapping.AccessDataSetFieldId)) is { } newAccessMapping)
                                {
                                    mapping.AccessDataSetFieldId = newAccessMapping.DataSetFieldsMapping[mapping.AccessDataSetFieldId].Id;
                                }
                                if (duplicateDataSetsResult.Result.Items.SingleOrDefault(x => x.WasDataSetDuplicated && x.DataSetFieldsMappingInverse.ContainsKey(mapping.AccessedDataSetFieldId)) is { } newAccessedMapping)
                                {
                                    mapping.AccessedDataSetFieldId = newAccessedMapping.DataSetFieldsMapping[mapping.AccessedDataSetFieldId].Id;
                                }
                            }
                        }
                    }
                    // The commit issues ids for the copied tables, which the dashboards are linked
                    // to just below.
                    _context.SectionAccessTables.AddRange(sectionAccessTablesToCommit);
                    await _unitOfWork.CommitAsync();
                    foreach (var dashboard in duplicatedApplication.Dashboards)
                    {
                        // Prefers a table whose access dataset is the dashboard's dataset and
                        // whose accessed dataset is its data dataset (or the dataset itself when
                        // there is none), and falls back to any table with a matching access
                        // dataset. Example: DataSetId 42, DataSetForDataId 43 picks table (42,
                        // 43), otherwise the one table with access dataset 42, otherwise null.
                        dashboard.SectionAccessTableId = sectionAccessTablesToCommit.SingleOrDefault(x => x.AccessDataSetId == dashboard.DataSetId && x.AccessedDataSetId == (dashboard.DataSetForDataId ?? dashboard.DataSetId))?.Id ?? sectionAccessTablesToCommit.SingleOrDefault(x => x.AccessDataSetId == dashboard.DataSetId)?.Id ?? null;
                    }
                }

                if (newCalendarFields.Any())
                {
                    // newCalendarFields are just new fields, that have been added by CalendarSchemeTemplate (They already exist in the duplicated datasets)
                    // we need to change LinkedFieldsReferences that use them to new field id's
                    var expressions = await _context.PibiExpressions.AsQueryable()
                        .Where(x => x.LinkedFieldsReferences.Any(y => duplicateDataSetsResult.Result.DataSetFieldsInverseMapping.Keys.Contains(y.LinkedFieldId)))
                        .ToListAsync();
                    foreach (var expr in expressions)
                    {
                        foreach (var linkedFieldsReference in expr.LinkedFieldsReferences)
                        {
                            // Each reference is mapped back to its original field through the
                            // inverse mapping and then forward to the current new field. Example:
                            // 900 maps back to 300, and the mapping for 300 has id 905, so 900
                            // becomes 905; the id is only written when it changes.
                            if (duplicateDataSetsResult.Result.DataSetFieldsMapping[duplicateDataSetsResult.Result.DataSetFieldsInverseMapping[linkedFieldsReference.LinkedFieldId]].Id != linkedFieldsReference.LinkedFieldId)
                                linkedFieldsReference.LinkedFieldId = duplicateDataSetsResult.Result.DataSetFieldsMapping[duplicateDataSetsResult.Result.DataSetFieldsInverseMapping[linkedFieldsReference.LinkedFieldId]].Id;
                        }
                    }
                    await _unitOfWork.CommitAsync();

                }
            }

            _logger.LogTrace("[{logName}] End", logName);

            // Final commit saves changes made after the last staged commit, such as
            // VariableValuesData when no section access or calendar step committed.
            await _unitOfWork.CommitAsync();

            _logger.LogTrace("[{logName}] Duplicate application: {ElapsedTime} ms", logName, sw.ElapsedMilliseconds);


            return duplicatedApplication;
        }
    }
}
