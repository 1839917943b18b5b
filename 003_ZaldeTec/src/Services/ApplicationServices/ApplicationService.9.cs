/*
 * Copies an application's dashboards and everything hanging off them into a duplicate application
 * that already exists. DuplicateApplicationAsync runs in stages: it links expressions and data
 * sources, optionally bulk-clones data sets, and duplicates section access tables. It then clones
 * dashboards with their items and bookmarks, and copies fields, dimensions, measures, expressions,
 * filters, view settings, per-field settings, reference lines, formats, displays and total modes.
 * Changes are saved in batches so rows added earlier have Ids before later rows refer to them.
 * Dictionaries keyed by original Id carry the old-to-new links between stages, and the remaining
 * work is handed to other members of this partial class.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Exceptions.Concrete.SectionAccessTable;
using ZaldeTec.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSetField;
using System.Security.Cryptography;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Helpers.Backup.ImportActions;
using ZaldeTec.Core.Helpers.ExportApplication.ConditionalFormatting;
using ZaldeTec.Core.Infrastructure;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Helpers.ConditionalFormatting;
using ZaldeTec.Models.DataConfigsAdditional.ConditionalFormatDefault;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Models.Organization;
using ZaldeTec.ViewModels.Application;
using File = System.IO.File;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationService : IApplicationService
    {
        /// <summary>
        /// duplicatedApplication must already have its Id, because that Id is copied into new rows
        /// straight away. model is dereferenced with no null check, so callers must pass it.
        /// expressionsPublicMapping maps original expression Ids to copies the caller has already
        /// made, each with a public flag. origIdToNewBookmarkMap is filled here with cloned
        /// bookmarks keyed by original bookmark Id. newCalendarFields is passed through to
        /// expression copying and to DuplicateApplicationElementsAsync.
        /// </summary>
        public async Task DuplicateApplicationAsync(Application sourceApplication, Application duplicatedApplication,
            ApplicationModel? model, byte? userId,
            Dictionary<int, (Expression expression, bool isPublic)> expressionsPublicMapping,
            Dictionary<int, CalculatedFieldCache> newCalendarFields, bool isAdminApi,
            Dictionary<int, FilterBookmark> origIdToNewBookmarkMap, CancellationToken cToken)
        {
            
                // The source Id is kept in a local because later queries select source rows
                // (filters, theme, user filters) by it after many rows have been added.
                var applicationId = sourceApplication.Id;
                (string? externalId, int dubApplicationId) = (sourceApplication.ExternalId, duplicatedApplication.Id);
                Dictionary<int, Dashboard> originalToNewDashboards = new();
                // On the admin API the user comes from the model, otherwise from the caller's
                // userId. It only decides which user filters are copied when data sets are not
                // duplicated.
                var personalUserId = isAdminApi ? model.UserId : userId;

                List<Dashboard> dashboards = new();

                // One reference row is added per mapped expression. A public copy gets a null
                // ApplicationId, so for example {7: (copy, true)} gives a row with ApplicationId
                // null, while a private copy is tied to the duplicate. These rows are written by
                // the first save below.
                _db.AddRange(expressionsPublicMapping.Select(e => new ExpressionApplicationReference
                {
                    ApplicationId = e.Value.isPublic ? null : duplicatedApplication.Id,
                    ExpressionId = e.Value.expression.Id
                }));

                // Keyed by original item Id, holding the cloned item. RecursiveCloneWithChildren
                // adds children to it and the loop adds top-level items. Its Keys drive nearly
                // every later query, and its values supply new item Ids once saved.
                Dictionary<int, DashboardItem> originalToNewDashboardItemMapping = new();

                // Stays empty unless data sets are bulk-cloned. It is handed to
                // DuplicateDataSetsAsync at the end.
                Dictionary<int, DataSet> newDataSetsByOrigIds2 = new();
                // Original data set field Id to new field. When data sets are not cloned it stays
                // empty, so section access duplication receives an empty field map.
                Dictionary<int, DataSetField> originalToNewFieldsMapping = new();

                // Report table and report view data sets are left out of the links copied to the
                // duplicate. The bulk clone below reads the unfiltered collection, so those types
                // are still cloned there.
                var sourceDataSetApplicationDataSets = sourceApplication.ApplicationDataSets.Where(a =>
                        a.DataSet.Type is not EtlTableType.ReportPgTable and not EtlTableType.ReportPgView)
                    .ToArray();
                // Distinct gives one data source link per source. For example, data sets on
                // sources 4, 4 and 9 yield two ApplicationDataSource rows.
                var dataSources = sourceDataSetApplicationDataSets.Select(x => x.DataSet.DataSourceId).Distinct();

                foreach (var dataSource in dataSources)
                {
                    var applicationDataSource = new ApplicationDataSource { DataSourceId = dataSource };
                    duplicatedApplication.ApplicationDataSources.Add(applicationDataSource);
                }

                foreach (var a in sourceDataSetApplicationDataSets)
                {
                    // Each link is cloned and pointed at the duplicate through the navigation
                    // property, so its application key is set when the graph is saved.
                    var clone = a.Clone();
                    clone.Application = duplicatedApplication;
                    duplicatedApplication.ApplicationDataSets.Add(clone);
                }

                if (model.DuplicateDataSets)
                {
                    // This call is given CancellationToken.None, so cToken does not cancel it. Its
                    // result supplies both the data set map and the field map.
                    var cloneResult = await _dataSetsService.BulkDuplicateDataSetsAsync(sourceApplication.ApplicationDataSets.Select(s => s.DataSet).ToArray(), model.UserId, CancellationToken.None);

                    if (cloneResult.IsSuccess)
                    {
                        newDataSetsByOrigIds2 = cloneResult.Result.DataSetsMap;
                        originalToNewFieldsMapping = cloneResult.Result.FieldMap;
                    }
                    else
                    {
                        // A failed clone stops the whole duplication: the returned exception is
                        // rethrown, or, if there is none, a new one is built from the result
                        // message.
                        throw cloneResult.Exception ??
                              new Exception($"BulkDuplicateDataSets error: {cloneResult.ResultMessage}");
                    }
                }

                // Section access tables are copied with the field map reduced to Ids (original
                // field Id to new field Id), so access rules can be pointed at cloned fields.
                var duplicateResult = await _sectionAccessTablesService.DuplicateAsync(sourceApplication.Id,
                    duplicatedApplication.Id,
                    originalToNewFieldsMapping.ToDictionary(k => k.Key,
                        v => v.Value.Id), cToken);

                // Only the Error status aborts; any other status lets duplication go on.
                if (duplicateResult.Status == StatusOperation.Error)
                {
                    throw new DuplicateSectionAccessTableException(duplicateResult?.Exception?.Message);
                }

                // Only dashboards with no DashboardFolderType are cloned; folder-typed entries are
                // skipped.
                foreach (var dashboard in sourceApplication.Dashboards.Where(d => d.DashboardFolderType == null))
                {
                    var duplicatedDashboard = dashboard.Clone();
                    duplicatedDashboard.ApplicationId = dubApplicationId;

                    // Public dashboards get the requesting model user as owner; non-public clones
                    // keep whatever owner Clone copied.
                    if (duplicatedDashboard.IsPublic)
                    {
                        duplicatedDashboard.OwnerId = model.UserId;
                    }

                    var dashboardItems = new List<DashboardItem>();

                    //загружаем дочерние элементы после контейнеров
                    if (dashboard.Items.Exists(x => x.GraphType == GraphType.container))
                    {
                        // OrderByDescending on a bool puts true first, so containers lead, and the
                        // stable sort keeps the original order within each group. This reassigns
                        // the source dashboard's Items list, not the clone's.
                        dashboard.Items = dashboard.Items
                            .OrderByDescending(x => x.GraphType == GraphType.container).ToList();
                    }

                    foreach (var originalDashboardItem in dashboard.Items)
                    {
                        // An item with a parent is not cloned on its own; it is reached through
                        // its parent's ChildItems in the recursive clone.
                        if (originalDashboardItem.ParentItemId is not null)
                        {
                            //дочерние загружаем рекурсивно
                            continue;
                        }

                        // ChildItems is loaded explicitly right before cloning so the recursive
                        // helper sees this item's children. Only this item's direct collection is
                        // loaded here.
                        await _db.Entry(originalDashboardItem).Collection(i => i.ChildItems).LoadAsync(cToken);
                        // The helper receives the shared mapping and the new dashboard, so the
                        // clone and its descendants are tied to duplicatedDashboard.
                        var clonedDashboardItem =
                            DashboardItemsHelper.RecursiveCloneWithChildren(originalDashboardItem, duplicatedDashboard,
                                originalToNewDashboardItemMapping);

                        dashboardItems.Add(clonedDashboardItem);
                        // The top-level original is recorded here; a later assignment for the same
                        // Id would overwrite rather than throw.
                        originalToNewDashboardItemMapping[originalDashboardItem.Id] = clonedDashboardItem;
                    }

                    // Only top-level clones go into Items; children stay reachable through each
                    // clone's ChildItems and are added with their parents.
                    duplicatedDashboard.Items = dashboardItems;

                    // Only this source dashboard's bookmarks whose Type equals the enum default
                    // are copied.
                    var bookmarks = await GetApplicationDataAsync<FilterBookmark>(w =>
                        w.DashboardId == dashboard.Id && w.Type == default);

                    foreach (var bookmark in bookmarks)
                    {
                        var newBookmark = bookmark.Clone();

                        // The cloned bookmark is passed to UpdateBookmarks with the duplicate
                        // application and dashboard before it is recorded.
                        UpdateBookmarks(newBookmark, duplicatedApplication, duplicatedDashboard);
                        // Dictionary.Add throws if the caller's map already holds this original
                        // bookmark Id.
                        origIdToNewBookmarkMap.Add(bookmark.Id, newBookmark);
                    }

                    dashboards.Add(duplicatedDashboard);
                    // Original dashboard Id to clone, later used by
                    // ReplaceDashboardItemActionsAsync.
                    originalToNewDashboards.Add(dashboard.Id, duplicatedDashboard);
                }


                // Loads fields of every original item in the mapping, untracked, and builds new
                // field objects with no Id, keyed by original field Id. Dimension and measure
                // navigations still point at the loaded originals, and DashboardItemId still holds
                // the original item Id until the remap loop further down.
                var originalToNewDashboardItemFields = await _db.DashboardItemFields
                    .Include(x => x.DashboardItemDimension)
                    .Include(x => x.DashboardItemMeasure)
                    .ThenInclude(x => x.Expression)
                    .Where(x => originalToNewDashboardItemMapping.Keys.Contains(x.DashboardItemId))
                    .AsNoTracking()
                    .ToDictionaryAsync(x => x.Id, x => new DashboardItemField
                    {
                        Type = x.Type,
                        FlatDataKey = x.FlatDataKey,
                        DashboardItemDimensionId = x.DashboardItemDimensionId,
                        DashboardItemDimension = x.DashboardItemDimension,
                        DashboardItemMeasureId = x.DashboardItemMeasureId,
                        DashboardItemMeasure = x.DashboardItemMeasure,
                        DashboardItemId = x.DashboardItemId,
                        Title = x.Title,
                        IsSystem = x.IsSystem,
                        Order = x.Order
                    }, cToken);

                // Same dictionary under a second name; its values are the field objects that are
                // inserted later.
                var newDashboardItemFieldsWithOrigIds = originalToNewDashboardItemFields;

                // Original dimension Id to the loaded dimension object; these objects are added at
                // the first save. ToDictionary throws on a repeated key, so a dimension Id must
                // appear on only one field.
                var originalToNewDashboardItemDimensions =
                    newDashboardItemFieldsWithOrigIds
                        .Where(x => x.Value.DashboardItemDimensionId.HasValue)
                        .ToDictionary(x => x.Value.DashboardItemDimensionId!.Value,
                            x => x.Value.DashboardItemDimension);

                // Original measure Id to the loaded measure (with its Expression), later given a
                // new expression Id and inserted. The same single-field rule applies because
                // ToDictionary is used.
                var originalToNewDashboardItemMeasures =
                    newDashboardItemFieldsWithOrigIds
                        .Where(x => x.Value.DashboardItemMeasureId.HasValue)
                        .ToDictionary(x => x.Value.DashboardItemMeasureId!.Value,
                            x => x.Value.DashboardItemMeasure);

                // Original Ids of expressions the caller already copied; measures using them are
                // not given a second copy.
                var expressionsPublicOrigIds = expressionsPublicMapping.Select(s => s.Key);

                // Expressions of measures not covered by the caller are collected for insertion,
                // keyed by original expression Id. For example, measure expressions 3 and 5 with 5
                // in the caller's map collect only 3.
                var originalToNewExpressions = originalToNewDashboardItemMeasures
                    .Where(x => x.Value.ExpressionId.HasValue &&
                                !expressionsPublicOrigIds.Contains(x.Value.ExpressionId.Value))
                    .ToDictionary(x => x.Value.ExpressionId!.Value, x => x.Value.Expression);

                // A deferred query: nothing runs until it is enumerated. DashboardItemId is
                // projected through the in-memory item mapping, so it already holds the new item's
                // Id.
                var customValuesConfigs = _db.CustomValuesConfigs
                    .Where(x => originalToNewDashboardItemMapping.Keys.Contains(x.DashboardItemId))
                    .AsNoTracking()
                    .Select(x => new CustomValuesConfig
                    {
                        DashboardItemId = originalToNewDashboardItemMapping[x.DashboardItemId].Id,
                        ExpressionId = x.ExpressionId,
                        Expression = x.Expression,
                        Type = x.Type
                    });

                // Clones of custom-values expressions are added, keyed by ExpressionId, where a
                // null ExpressionId becomes key 0. With SkipDuplicateKey an entry already
                // collected from a measure is kept.
                originalToNewExpressions.AddRange(
                    await customValuesConfigs.ToDictionaryAsync(x => x.ExpressionId.GetValueOrDefault(),
                        x => x.Expression.Clone()),
                    DuplicateKeyBehavior.SkipDuplicateKey);

                // New expressions are added now so they receive Ids at the next save, which the
                // expression Id mapping relies on.
                await _db.Expressions.AddRangeAsync(originalToNewExpressions.Values, cToken);

                // Dashboards carry their item graphs, so the cloned items are inserted with them.
                await _db.Dashboards.AddRangeAsync(dashboards, cToken);
                await _db.DashboardItemDimensions.AddRangeAsync(originalToNewDashboardItemDimensions.Values,
                    cToken);
                // First save gives Ids to dashboards, items, expressions, dimensions and the
                // expression reference rows added at the start.
                await _db.SaveChangesAsync(cToken);

                // Parent item Ids exist only after the save above, so each direct child of a
                // top-level clone now gets ParentItemId set to its parent's new Id. Children of
                // children are not visited by this step.
                dashboards.SelectMany(d => d.Items)
                    .Where(i => !i.ChildItems.IsNullOrEmpty())
                    .SelectMany(i => i.ChildItems,
                        (parent, child) => (parent.Id, Child: child))
                    .ToList()
                    .ForEach(x => x.Child.ParentItemId = x.Id);

                // Persists the ParentItemId values set just above.
                await _db.SaveChangesAsync(cToken);

                // Combined original-to-new expression map: the caller's copies first, then the
                // ones cloned here. On a shared key the caller's entry stays.
                var expressionIdMapping = expressionsPublicMapping.ToDictionary(x => x.Key, x => x.Value.expression);
                expressionIdMapping.AddRange(originalToNewExpressions, DuplicateKeyBehavior.SkipDuplicateKey);

                // Field references of every mapped expression are loaded; these queries are
                // tracked and filtered by original expression Id.
                var expressionDependents = await _db.ExpressionFieldReferences.Where(r =>
                        expressionIdMapping.Keys.Contains(r.ExpressionId))
                    .ToListAsync(cToken);

                // Each reference is copied with a record with-expression; only ExpressionId
                // changes, to the new expression's Id from the save above.
                List<ExpressionFieldReference> clonedExpressionDependents = expressionDependents.Select(d =>
                    d with
                    {
                        ExpressionId = expressionIdMapping[d.ExpressionId].Id
                    }).ToList();

                // A nested reference is copied only when both ends were mapped. For example,
                // parent 5 to child 8 is copied only if both 5 and 8 are keys.
                var expressionDependencies = await _db.NestedExpressionReferences.Where(r =>
                        expressionIdMapping.Keys.Contains(r.ParentId) &&
                        expressionIdMapping.Keys.Contains(r.ChildId))
                    .ToListAsync(cToken);

                List<NestedExpressionReference> clonedExpressionDependencies = expressionDependencies.Select(d =>
                    d with
                    {
                        ParentId = expressionIdMapping[d.ParentId].Id,
                        ChildId = expressionIdMapping[d.ChildId].Id,
                    }).ToList();

                await _db.AddRangeAsync(clonedExpressionDependents, cToken);

                await _db.AddRangeAsync(clonedExpressionDependencies, cToken);

                // Saves the cloned expression references before measures are pointed at new
                // expressions.
                await _db.SaveChangesAsync(cToken);

                // Each collected measure gets its ExpressionId switched to the new expression.
                // Every non-null Id is a key because it was either in the caller's map or
                // collected for insertion above.
                foreach (var originalModelMeasure in originalToNewDashboardItemMeasures)
                {
                    var expr = originalModelMeasure.Value;
                    expr.ExpressionId = originalModelMeasure.Value.ExpressionId == null
                        ? null
                        : expressionIdMapping[originalModelMeasure.Value.ExpressionId.Value].Id;
                }

                // Base view settings are rebuilt as new objects pointing at the new item, keyed by
                // original settings Id. That key is used in the loop below to find subtype
                // settings.
                var originalToNewViewSettings = await _db.DashboardItemBaseViewSettings
                    .Where(s => originalToNewDashboardItemMapping.Keys.Contains(s.DashboardItemId))
                    .AsNoTracking()
                    .ToDictionaryAsync(s => s.Id, s => new DashboardItemBaseViewSettings
                    {
                        DashboardItemId = originalToNewDashboardItemMapping[s.DashboardItemId].Id,
                        FlatDataKey = s.FlatDataKey,
                        Name = s.Name,
                        Title = s.Title,
                        IsAutoTitle = s.IsAutoTitle,
                        Extra = s.Extra,
                        LineItemColor = s.LineItemColor,
                        FillItemColor = s.FillItemColor,
                        GraphType = s.GraphType,
                        ChartSortDirection = s.ChartSortDirection,
                        ChartMode = s.ChartMode,
                        IsTitleShow = s.IsTitleShow,
                        IsLabelShow = s.IsLabelShow,
                        LabelRounding = s.LabelRounding,
                        LabelDisplayMode = s.LabelDisplayMode,
                        LabelRotationAngle = s.LabelRotationAngle,
                        LabelHideOverlapping = s.LabelHideOverlapping,
                        LabelStyleSettingsId = s.LabelStyleSettingsId,
                        Task = s.Task,
                        Width = s.Width,
                        Height = s.Height,
                        Limit = s.Limit,
                        LimitVisibility = s.LimitVisibility,
                        IsCumulativeTotals = s.IsCumulativeTotals,
                        IsReverseStacked = s.IsReverseStacked,
                        NotSummaryCategories = s.NotSummaryCategories,
                        BoxLegend = s.BoxLegend,
                        DefaultFillType = s.DefaultFillType,
                        DefaultPatternColor = s.DefaultPatternColor,
                        DefaultPatternBackgroundColor = s.DefaultPatternBackgroundColor,
                        DefaultGradientStartPosition = s.DefaultGradientStartPosition,
                        DefaultGradientStartColor = s.DefaultGradientStartColor,
                        DefaultGradientFinishPosition = s.DefaultGradientFinishPosition,
                        DefaultGradientFinishColor = s.DefaultGradientFinishColor,
                        DefaultGradientType = s.DefaultGradientType,
                        DefaultGradientSlices = s.DefaultGradientSlices
                    }, cToken);

                // A deferred query over original item filter links with their Filter; it is reused
                // for the filter copies and for the new links.
                var originalDashboardItemFilters = _db.DashboardItemFilters
                    .Include(i => i.Filter)
                    .Where(x => originalToNewDashboardItemMapping.Keys.Contains(x.DashboardItemId))
                    .AsNoTracking();

                // Original FilterId to a shallow copy made by with { }; these copies become the
                // new DimensionFilters. No cancellation token is passed to this call.
                var newDimensionFilterOrigIds = await originalDashboardItemFilters
                    .ToDictionaryAsync(x => x.FilterId, x => x.Filter with { });

                // A deferred query of the source application's filter links; its Filter is used
                // for copying, and it is reprojected later to use new filter Ids.
                var newApplicationFilters = _db.ApplicationFilters.Where(x => x.ApplicationId == applicationId)
                    .AsNoTracking().Select(x => new ApplicationFilter
                    {
                        ApplicationId = dubApplicationId,
                        FilterId = x.FilterId,
                        Filter = x.Filter
                    });

                // The source's user filter links only supply more filters to copy; they are not
                // inserted from this query.
                var newUserFilters = _db.UserFilters.Where(f => f.ApplicationId == applicationId).AsNoTracking()
                    .Select(f => new UserFilter
                    {
                        ApplicationId = dubApplicationId,
                        FilterId = f.FilterId,
                        Filter = f.Filter
                    });

                // Original bookmark Ids, including any entries the caller put in the map.
                var bookMarkOldIds = origIdToNewBookmarkMap.Select(s => s.Key);

                // A deferred query; FilterBookmarkId is taken from each cloned bookmark's Id at
                // the moment the query runs.
                var newFilterBookmarkLinks = _db.FilterBookmarkLinks.Where(x =>
                        bookMarkOldIds.Contains(x.FilterBookmarkId)).AsNoTracking()
                    .Select(x => new FilterBookmarkLink
                    {
                        FilterBookmarkId = origIdToNewBookmarkMap[x.FilterBookmarkId].Id,
                        FilterId = x.FilterId,
                        Filter = x.Filter
                    });

                // SkipDuplicateKey means a filter used both by an item and by the application is
                // copied once. For example, filter 12 in both sets yields a single new filter.
                var origApplicationFilters = await newApplicationFilters
                    .ToDictionaryAsync(x => x.FilterId, x => x.Filter with { }, cToken);

                newDimensionFilterOrigIds.AddRange(origApplicationFilters, DuplicateKeyBehavior.SkipDuplicateKey);

                var origUserFilters = await newUserFilters
                    .ToDictionaryAsync(f => f.FilterId, f => f.Filter with { }, cToken);

                // Merges user filters on the same one-copy-per-original rule.
                newDimensionFilterOrigIds.AddRange(origUserFilters, DuplicateKeyBehavior.SkipDuplicateKey);

                var origFilterBookmarks = await newFilterBookmarkLinks
                    .ToDictionaryAsync(x => x.FilterId, x => x.Filter with { }, cToken);

                // Bookmark filters are merged last, under the same skip rule.
                newDimensionFilterOrigIds.AddRange(origFilterBookmarks, DuplicateKeyBehavior.SkipDuplicateKey);

                // Measures are added only now, after their ExpressionId was switched to new
                // expressions.
                await _db.DashboardItemMeasures.AddRangeAsync(originalToNewDashboardItemMeasures.Values, cToken);
                await _db.DimensionFilters.AddRangeAsync(newDimensionFilterOrigIds.Values, cToken);
                await _db.DashboardItemBaseViewSettings.AddRangeAsync(originalToNewViewSettings.Values, cToken);
                // This save gives Ids to the new filters, measures and base view settings; the
                // subtype settings and filter links below use those Ids.
                await _db.SaveChangesAsync(cToken);

                // Subtype settings are gathered per base setting. Image and button settings are
                // kept in dictionaries keyed by original Id so ReplaceDashboardItemActionsAsync
                // can relate old and new rows.
                var dashboardItemContainerViewSettings = new List<DashboardItemContainerViewSetting>();
                var dashboardItemPivotViewSettings = new List<DashboardItemPivotViewSettings>();
                var dashboardItemGeoAnalViewSettings = new List<DashboardItemGeoAnalViewSettings>();
                var dashboardItemImageViewSettings = new Dictionary<int, DashboardItemImageViewSettings>();
                var dashboardItemVariableControlViewSettings = new List<DashboardItemVariableControlViewSettings>();
                var dashboardItemButtonViewSettings = new Dictionary<int, DashboardItemButtonViewSettings>();

                // Subtype rows are found by original base Id and pointed at the new base setting's
                // Id from the save above. List.AddRange enumerates each query immediately and
                // synchronously.
                foreach (var (originalBaseId, newBaseSetting) in originalToNewViewSettings)
                {
                    dashboardItemContainerViewSettings.AddRange(_db.DashboardItemContainerViewSettings
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .Select(x => new DashboardItemContainerViewSetting
                        {
                            DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                            SelectedTabIndex = x.SelectedTabIndex,
                            SortOrder = x.SortOrder
                        }));

                    dashboardItemPivotViewSettings.AddRange(_db.DashboardItemPivotViewSettings
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .Select(x => new DashboardItemPivotViewSettings
                        {
                            DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                            OpenColumns = x.OpenColumns,
                            OpenRows = x.OpenRows,
                            MaxDrillLevelColumns = x.MaxDrillLevelColumns,
                            MaxDrillLevelRows = x.MaxDrillLevelRows,
                            MeasuresInRows = x.MeasuresInRows,
                            Index = x.Index
                        }));

                    dashboardItemGeoAnalViewSettings.AddRange(_db.DashboardItemGeoAnalViewSettings
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .Select(x => new DashboardItemGeoAnalViewSettings
                        {
                            DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                            GeoLayers = x.GeoLayers
                        }));

                    // The with-expression clears Id so each copy is inserted with a new key.
                    var originalToNewViewImageSettings = await _db.DashboardItemImageViewSettings
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .ToDictionaryAsync(x => x.Id,
                            x => x with { Id = default, DashboardItemBaseViewSettingsId = newBaseSetting.Id },
                            cToken);

                    dashboardItemImageViewSettings.AddRange(originalToNewViewImageSettings,
                        DuplicateKeyBehavior.SkipDuplicateKey);

                    // The variable control's expression is switched through the combined
                    // expression map while the query is projected.
                    dashboardItemVariableControlViewSettings.AddRange(_db.DashboardItemVariableControlViewSettings
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .Select(x => new DashboardItemVariableControlViewSettings
                        {
                            DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                            ExpressionId = expressionIdMapping[x.ExpressionId].Id
                        }));

                    // Button settings are copied field by field with ActionCode unchanged; the
                    // dictionary later goes to ReplaceDashboardItemActionsAsync.
                    var originalToNewViewButtonSettings = await _db.DashboardItemButtonViewSettings
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .ToDictionaryAsync(x => x.Id, s => new DashboardItemButtonViewSettings
                        {
                            DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                            Text = s.Text,
                            TextColor = s.TextColor,
                            IconUrl = s.IconUrl,
                            BackgroundColor = s.BackgroundColor,
                            HeightFixed = s.HeightFixed,
                            HeightPx = s.HeightPx,
                            WidthFixed = s.WidthFixed,
                            WidthPx = s.WidthPx,
                            PaddingFixed = s.PaddingFixed,
                            PaddingPx = s.PaddingPx,
                            BorderStyle = s.BorderStyle,
                            BorderWidth = s.BorderWidth,
                            BorderColor = s.BorderColor,
                            BorderRadius = s.BorderRadius,
                            VerticalAlign = s.VerticalAlign,
                            HorizontalAlign = s.HorizontalAlign,
                            Shadow = s.Shadow,
                            ShadowColor = s.ShadowColor,
                            ShadowTopBottomOffset = s.ShadowTopBottomOffset,
                            ShadowLeftRightOffset = s.ShadowLeftRightOffset,
                            ShadowBlurRadius = s.ShadowBlurRadius,
                            ActionCode = s.ActionCode
                        }, cToken);

                    dashboardItemButtonViewSettings.AddRange(originalToNewViewButtonSettings,
                        DuplicateKeyBehavior.SkipDuplicateKey);
                }

                // Reprojected so FilterId points at the new filter copy, whose Id exists after the
                // save above; the Filter navigation is no longer set.
                newApplicationFilters = newApplicationFilters.Select(x => new ApplicationFilter
                {
                    ApplicationId = dubApplicationId,
                    FilterId = newDimensionFilterOrigIds[x.FilterId].Id
                });

                // FilterBookmarkId was already switched to the new bookmark in the first
                // projection; only the filter Id changes here.
                newFilterBookmarkLinks = newFilterBookmarkLinks.Select(x => new FilterBookmarkLink
                {
                    FilterBookmarkId = x.FilterBookmarkId,
                    FilterId = newDimensionFilterOrigIds[x.FilterId].Id
                });

                // Builds new item filter links with both the item and the filter switched to their
                // copies.
                var newDashboardItemFilters = originalDashboardItemFilters.Select(x => new DashboardItemFilter
                {
                    DashboardItemId = originalToNewDashboardItemMapping[x.DashboardItemId].Id,
                    FilterId = newDimensionFilterOrigIds[x.FilterId].Id,
                });

                // Relationships are selected if either side was copied. Both sides are then looked
                // up in the filter map, so a copied relationship joins two new filters.
                var originalDimensionFilterRelationships = _db.DimensionFilterRelationships
                    .Where(x => newDimensionFilterOrigIds.Keys.Contains(x.LeftFilterId) ||
                                newDimensionFilterOrigIds.Keys.Contains(x.RightFilterId))
                    .AsNoTracking()
                    .Select(x => new DimensionFilterRelationship
                    {
                        LeftFilterId = newDimensionFilterOrigIds[x.LeftFilterId].Id,
                        RightFilterId = newDimensionFilterOrigIds[x.RightFilterId].Id,
                        JoinType = x.JoinType
                    });

                // The field objects built at load time are repointed at the new item, dimension
                // and measure. Dimension Ids exist after the first save, and measure Ids after the
                // save of measures.
                foreach (var originalField in newDashboardItemFieldsWithOrigIds.Values)
                {
                    var oldDimensionId = originalField.DashboardItemDimensionId;
                    var dashboardItemDimension = oldDimensionId.HasValue
                        ? originalToNewDashboardItemDimensions[oldDimensionId.Value]
                        : null;

                    var oldMeasureId = originalField.DashboardItemMeasureId;
                    var dashboardItemMeasure =
                        oldMeasureId.HasValue ? originalToNewDashboardItemMeasures[oldMeasureId.Value] : null;

                    originalField.DashboardItemId = originalToNewDashboardItemMapping[originalField.DashboardItemId].Id;
                    originalField.DashboardItemDimension = dashboardItemDimension;
                    originalField.DashboardItemDimensionId = dashboardItemDimension?.Id;

                    originalField.DashboardItemMeasure = dashboardItemMeasure;
                    originalField.DashboardItemMeasureId = dashboardItemMeasure?.Id;
                }

                // AddRangeAsync enumerates the deferred queries here, so their projections, with
                // all their map lookups, run at this point.
                await _db.FilterBookmarkLinks.AddRangeAsync(newFilterBookmarkLinks, cToken);
                await _db.ApplicationFilters.AddRangeAsync(newApplicationFilters, cToken);
                await _db.DashboardItemFields.AddRangeAsync(newDashboardItemFieldsWithOrigIds.Values, cToken);
                await _db.DimensionFilterRelationships.AddRangeAsync(originalDimensionFilterRelationships, cToken);
                await _db.DashboardItemFilters.AddRangeAsync(newDashboardItemFilters, cToken);
                await _db.DashboardItemContainerViewSettings.AddRangeAsync(dashboardItemContainerViewSettings,
                    cToken);
                await _db.DashboardItemPivotViewSettings.AddRangeAsync(dashboardItemPivotViewSettings, cToken);
                await _db.DashboardItemGeoAnalViewSettings.AddRangeAsync(dashboardItemGeoAnalViewSettings, cToken);
                await _db.DashboardItemVariableControlViewSettings.AddRangeAsync(dashboardItemVariableControlViewSettings, cToken);
                await _db.DashboardItemImageViewSettings.AddRangeAsync(dashboardItemImageViewSettings.Values, cToken);
                await _db.DashboardItemButtonViewSettings.AddRangeAsync(dashboardItemButtonViewSettings.Values, cToken);
                // Saves the fields so their new Ids can be read through
                // newDashboardItemFieldsWithOrigIds below.
                await _db.SaveChangesAsync(cToken);

                // Sorts are keyed by original sort Id, with Id cleared and the navigation dropped
                // so only the new field's key is written.
                var originalDashboardItemSorts = await _db.DashboardItemSorts
                    .Where(w => newDashboardItemFieldsWithOrigIds.Keys.Contains(w.DashboardItemFieldId))
                    .AsNoTracking()
                    .ToDictionaryAsync(x => x.Id,
                        x => x with
                        {
                            Id = default, DashboardItemField = null,
                            DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id
                        },
                        cToken);

                // Kept under this name because KPI settings later look up their card sort here.
                var newDashboardItemSortWithOriginalIds = originalDashboardItemSorts;

                // Pivot data settings are loaded and copied with a cleared Id and the new field
                // Id.
                var originalDashboardItemPivotDataSettings = await _db.DashboardItemPivotDataSettings
                    .Where(s =>
                        newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId))
                    .AsNoTracking()
                    .ToListAsync(cToken);

                var clonedDashboardItemPivotDataSettings = originalDashboardItemPivotDataSettings
                    .Select(s => s with
                    {
                        Id = default,
                        DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[s.DashboardItemFieldId].Id
                    })
                    .ToList();

                // A deferred query of top N settings, remapped to the new field.
                var originalDashboardItemTopN = _db.DashboardItemTopN
                    .Where(s =>
                        newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId))
                    .AsNoTracking()
                    .Select(x => new DashboardItemTopN
                    {
                        DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                        Count = x.Count,
                        MergeOther = x.MergeOther,
                        OtherAlias = x.OtherAlias,
                        SortType = x.SortType
                    });

                // Drill states are remapped on two keys, the field and the item.
                var originalDashboardItemDrillStates = _db.DashboardItemDrillStates
                    .Where(s =>
                        newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId))
                    .AsNoTracking()
                    .Select(x => new DashboardItemDrillState()
                    {
                        DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                        DashboardItemId = originalToNewDashboardItemMapping[x.DashboardItemId].Id,
                        SortOrder = x.SortOrder
                    });

                // A deferred query of extra hints: only Key is copied, onto the new field.
                var originalDashboardItemExtraHints =
                    _db.DashboardItemExtraHints
                        .Where(w => newDashboardItemFieldsWithOrigIds.Keys.Contains(w.DashboardItemFieldId))
                        .AsNoTracking()
                        .Select(x => new DashboardItemExtraHint()
                        {
                            DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                            Key = x.Key
                        });

                // Reprojects the earlier deferred query. The item Id was already mapped, and now
                // ExpressionId is switched to the new expression while the Expression navigation
                // is dropped.
                customValuesConfigs = customValuesConfigs
                    .Select(x => new CustomValuesConfig
                    {
                        DashboardItemId = x.DashboardItemId,
                        ExpressionId = expressionIdMapping[x.ExpressionId!.Value].Id,
                        Type = x.Type
                    });

                await _db.CustomValuesConfigs.AddRangeAsync(customValuesConfigs, cToken);
                await _db.DashboardItemExtraHints.AddRangeAsync(originalDashboardItemExtraHints,
                    cToken);
                await _db.DashboardItemDrillStates.AddRangeAsync(originalDashboardItemDrillStates,
                    cToken);
                await _db.DashboardItemTopN.AddRangeAsync(originalDashboardItemTopN, cToken);
                await _db.DashboardItemPivotDataSettings.AddRangeAsync(clonedDashboardItemPivotDataSettings,
                    cToken);
                await _db.DashboardItemSorts.AddRangeAsync(newDashboardItemSortWithOriginalIds.Values, cToken);
                // This save gives the new sorts their Ids, which the KPI settings need.
                await _db.SaveChangesAsync(cToken);

                // A KPI setting's CardSortId must be an original sort that was copied, because it
                // is looked up in the sort map.
                var originalDashboardItemKpiDataSettings = _db.DashboardItemKpiDataSettings
                    .Where(s =>
                        newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId))
                    .AsNoTracking().Select(x => new DashboardItemFieldKpiDataSettings
                    {
                        DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                        CardSortId = newDashboardItemSortWithOriginalIds[x.CardSortId].Id
                    });

                await _db.DashboardItemKpiDataSettings.AddRangeAsync(originalDashboardItemKpiDataSettings, cToken);
                await _db.SaveChangesAsync(cToken);


                // Reference lines for original items are loaded untracked, with line and mark
                // conditional formats, their rules, and the conditional display.
                var originalReferenceLines = await _db.ReferenceLines
                    .AsNoTracking()
                    .Include(x => x.Line).ThenInclude(t => t.ConditionalFormats).ThenInclude(tf => tf.Rules)
                    .Include(x => x.Mark).ThenInclude(t => t.ConditionalFormats).ThenInclude(tf => tf.Rules)
                    .Include(x => x.ConditionalDisplay)
                    .Where(w => originalToNewDashboardItemMapping.Keys.Contains(w.DashboardItemId)).ToListAsync(cToken);
                
                foreach (var originalReferenceLine in originalReferenceLines)
                {
                    // AutoMapper builds a new ReferenceLine from the loaded one; its
                    // DashboardItemId still holds the original item Id until the next line.
                    var referenceLine = _mapper.Map<ReferenceLine>(originalReferenceLine);
                    referenceLine.DashboardItemId = originalToNewDashboardItemMapping[referenceLine.DashboardItemId].Id;
                    // The value field is remapped only when one is set.
                    if (referenceLine.Line.ValueFieldId is not null)
                    {
                        referenceLine.Line.ValueFieldId =
                            newDashboardItemFieldsWithOrigIds[referenceLine.Line.ValueFieldId.Value].Id;
                    }

                    // For every rule in the line's formats: ApplyOut is cleared when the rule
                    // applies a style, and CountryFlag becomes CustomImage.
                    referenceLine.Line.ConditionalFormats.SelectMany(format => format.Rules)
                        .ToList()
                        .ForEach(r =>
                        {
                            if (r.ApplyStyle && r.ApplyOut == true)
                            {
                                r.ApplyOut = null;
                            }

                            if(r.StyleRuleType == StyleRuleType.CountryFlag)
                            {
                                r.StyleRuleType = StyleRuleType.CustomImage;
                            }

                            // Expression data that has an ExpressionId is detached from the rule
                            // and remembered by that Id before the configurators run.
                            // Dictionary.Add throws if two entries in one rule share an Id.
                            var origToLineExpMap = new Dictionary<int, Expression?>();
                            r.FormatRuleExpressionData.ForEach(f =>
                            {
                                if (f.ExpressionId is not null)
                                {
                                    origToLineExpMap.Add(f.ExpressionId.Value, f.Expression);
                                    f.Expression = null;
                                    f.ExpressionId = null;
                                }
                            });

                            // r is reassigned to each configurator's result, so the remaining
                            // steps in this lambda work on the returned rule.
                            r = CustomValuesConfigAppConfigurator.UpdateFormatRuleWithCustomValuesConfigs(r, _customValuesConfigCacheService);
                            r = FormatRuleAppConfigurator.UpdateFormatRuleWithExpressions(r, _expressionsCacheService);

                            // The ExpressionId values were cleared above, so only entries given an
                            // Id again by the configurators get a copy of the remembered
                            // expression, made through CopyExpression with the calendar field
                            // cache.
                            r.FormatRuleExpressionData.ForEach(x =>
                            {
                                if (x.ExpressionId is not null)
                                {
                                    x.Expression = _conditionalFormatService.CopyExpression(origToLineExpMap![x.ExpressionId.Value], newCalendarFields);
                                }
                            });
                        });

                    // The mark's conditional title field is switched to the new field, and a null
                    // stays null.
                    referenceLine.Mark.ConditionalTitleFieldId = referenceLine.Mark.ConditionalTitleFieldId is null
                        ? null
                        : newDashboardItemFieldsWithOrigIds[referenceLine.Mark.ConditionalTitleFieldId.Value].Id;

                    // The mark's rules go through the same ApplyOut, image type and expression
                    // copying steps as the line's rules.
                    referenceLine.Mark.ConditionalFormats.SelectMany(format => format.Rules)
                        .ToList()
                        .ForEach(r =>
                        {
                            if (r.ApplyStyle && r.ApplyOut == true)
                            {
                                r.ApplyOut = null;
                            }
                            if(r.StyleRuleType == StyleRuleType.CountryFlag)
                            {
                                r.StyleRuleType = StyleRuleType.CustomImage;
                            }

                            var origToMarkExpMap = new Dictionary<int, Expression?>();
                            r.FormatRuleExpressionData.ForEach(f =>
                            {
                                if (f.ExpressionId is not null)
                                {
                                    origToMarkExpMap.Add(f.ExpressionId.Value, f.Expression);
                                    f.Expression = null;
                                    f.ExpressionId = null;
                                }
                            });

                            r = CustomValuesConfigAppConfigurator.UpdateFormatRuleWithCustomValuesConfigs(r, _customValuesConfigCacheService);
                            r = FormatRuleAppConfigurator.UpdateFormatRuleWithExpressions(r, _expressionsCacheService);

                            r.FormatRuleExpressionData.ForEach(
                              x =>
                            {
                                if (x.ExpressionId is not null)
                                {
                                    x.Expression = _conditionalFormatService.CopyExpression(origToMarkExpMap![x.ExpressionId.Value], newCalendarFields);
                                }
                            });
                        });

                    // The conditional display, when present, has its source field switched to the
                    // new field.
                    if (referenceLine.ConditionalDisplay is not null)
                    {
                        referenceLine.ConditionalDisplay.SourceFieldId =
                            newDashboardItemFieldsWithOrigIds[referenceLine.ConditionalDisplay
                                .SourceFieldId].Id;
                    }
                    // The new line is only added here; it is written at the next save.
                    _db.ReferenceLines.Add(referenceLine);
                }
                
                // Conditional formats and displays are duplicated by their own services from the
                // item mapping, and this is skipped when no items were cloned.
                if (!originalToNewDashboardItemMapping.IsNullOrEmpty())
                {
                    await _conditionalFormatService.DuplicateFormatsAsync(originalToNewDashboardItemMapping, cToken);

                    await _conditionalDisplayService.DuplicateDisplaysAsync(originalToNewDashboardItemMapping, cToken);
                }
                
                // Total mode settings of original items are loaded with their data settings so the
                // owning item Id can be read.
                var totalModeDataSettings = await _db.TotalModeDataSettings.Include(x => x.DashboardItemDataSettings).AsNoTracking().Where(w => originalToNewDashboardItemMapping.Keys.Contains(w.DashboardItemDataSettings.DashboardItemId)).ToListAsync(cToken);
                // A setting is copied only if it has no field or its field was copied. For
                // example, a setting on field 40 is skipped unless field 40 was loaded.
                foreach (var originalTotalModeDataSetting in totalModeDataSettings.Where(w => w.DashboardItemFieldId is null || newDashboardItemFieldsWithOrigIds.ContainsKey(w.DashboardItemFieldId.Value)))
                {
                    // Each copied setting gets its own new DashboardItemDataSettings for the new
                    // item, so two settings of one item produce two data settings rows.
                    TotalModeDataSettings clonedTotalSetting = new()
                    {
                        ModeType = originalTotalModeDataSetting.ModeType,
                        TotalMode = originalTotalModeDataSetting.TotalMode,
                        DashboardItemFieldId = originalTotalModeDataSetting.DashboardItemFieldId is null
                            ? null
                            : newDashboardItemFieldsWithOrigIds[originalTotalModeDataSetting.DashboardItemFieldId.Value].Id,
                        DashboardItemDataSettings = new DashboardItemDataSettings { DashboardItemId = originalToNewDashboardItemMapping[originalTotalModeDataSetting.DashboardItemDataSettings.DashboardItemId].Id }
                    };

                    _db.TotalModeDataSettings.Add(clonedTotalSetting);
                }

                // Saves the reference lines and total mode settings before the work is handed to
                // other members.
                await _db.SaveChangesAsync(cToken);

                // Receives the source's external Id and whether data sets were cloned.
                await DuplicateApplicationElementsAsync(duplicatedApplication, newCalendarFields,
                    externalId, model.DuplicateDataSets);

                // The theme is copied from the source Id to the duplicate's ExternalId.
                await DuplicateApplicationThemeAsync(applicationId, duplicatedApplication.ExternalId, cToken);

                // Item actions are rewritten with the bookmark, dashboard, image and button maps
                // built above.
                await ReplaceDashboardItemActionsAsync(origIdToNewBookmarkMap, originalToNewDashboards, dashboardItemImageViewSettings, dashboardItemButtonViewSettings 
                    , cToken);

                // When data sets are not cloned, the source's user filter links for personalUserId
                // are copied with the new ApplicationId; other users' links are left out.
                if (!model.DuplicateDataSets)
                {
                    var ApplicationsUserFilters = await _db.UserFilters
                        .Where(f => f.ApplicationId == applicationId)
                        .ToListAsync(cToken);

                    var ApplicationUserFilters = ApplicationsUserFilters.Where(x => x.UserId == personalUserId)
                        .Select(f => f with
                        {
                            ApplicationId = duplicatedApplication.Id
                        }).ToList()!;

                    await _db.UserFilters.AddRangeAsync(ApplicationUserFilters, cToken);
                }

                // Restrictions are read for the new application before DuplicateDataSetsAsync
                // runs.
                List<Restriction>? restrictions = await _restrictionsService.GetRestrictionsByAppId(duplicatedApplication.Id, cToken);

                // Gets the data set map, which is empty unless the bulk clone ran.
                await DuplicateDataSetsAsync(userId, model, duplicatedApplication,
                    newDataSetsByOrigIds2);

                // No save follows within this method, so these restrictions and the user filter
                // links added above wait for the context's next SaveChangesAsync.
                _db.UpdateRange(restrictions);
            
        }
    }
}
