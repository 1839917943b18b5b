/*
 * Copies the dashboards of a source application into its duplicate, together with their items,
 * fields, dimensions, measures, expressions, view settings, sorts, data settings, dimension
 * filters, user filters, bookmarks and item actions. The work runs in stages on one shared
 * database context. Each stage adds entities, SaveChangesAsync assigns their database keys, and
 * the next stage writes those keys as foreign keys, so the order of the saves matters.
 * Dictionaries keyed by original ids carry the mapping from stage to stage and into
 * ReplaceDashboardItemActionsAsync. A data set field id is remapped through the context's
 * FieldsMapping, and an id with no entry there is kept as it is.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.IdentityModel.Tokens;

using ZaldeTec.CloneExtensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.ApplicationServices.DashboardDuplication;

/// <summary>
/// Keeps no mapping state in fields; each call builds its own original-to-new dictionaries as
/// locals.
/// </summary>
public sealed class DuplicateApplicationDashboardsService : IDuplicateApplicationDashboardsService
{
    /// <summary>
    /// Tracks every entity added below; nothing is written until a SaveChangesAsync call, and those
    /// calls also assign the keys that later stages read.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IApplicationRepository _appRepo;
    private readonly IMapper _mapper;
    private readonly IConditionalFormatService _conditionalFormatService;
    private readonly IConditionalDisplayService _conditionalDisplayService;

    public DuplicateApplicationDashboardsService(ZaldeTecDatabaseContext db, IApplicationRepository appRepo, IMapper mapper, IConditionalFormatService conditionalFormatService, IConditionalDisplayService conditionalDisplayService)
    {
        _db = db;
        _appRepo = appRepo;
        _mapper = mapper;
        _conditionalFormatService = conditionalFormatService;
        _conditionalDisplayService = conditionalDisplayService;
    }

    /// <summary>
    /// Reads SourceApplication.Dashboards and each dashboard's Items from memory, so the caller
    /// must have loaded those collections; item fields are loaded here. Cancellation throws
    /// OperationCanceledException, and this method does not undo what earlier SaveChangesAsync
    /// calls already wrote.
    /// </summary>
    public async Task DuplicateApplicationDashboardsAsync(DuplicateApplicationDashboardsContext context, CancellationToken cToken)
    {
        cToken.ThrowIfCancellationRequested();

        // string.Equals is ordinal and treats two nulls as equal, so when PersonalUserId is null,
        // private dashboards with a null OwnerId are copied too. The query is lazy and runs over
        // the loaded collection when the loop starts.
        var originalDashboards = context.SourceApplication.Dashboards
            .Where(x => x.IsPublic || string.Equals(x.OwnerId, context.PersonalUserId));

        // Maps each original item id to its new item; filled for every copied item and handed to
        // the conditional format and display services.
        var originalToNewDashboardItemMapping = new Dictionary<int, DashboardItem>();

        // Ids of expressions that already have a public counterpart in the duplicate; measures
        // that use them point to that counterpart, and these ids never enter expressionIdMapping.
        var expressionsPublicOrigIds = context.ExpressionsPublicMapping.Select(s => s.Key);
        // Shared by all dashboards, so an expression used by several items is cloned and added
        // only once; later read for variable controls, field references and nested references.
        var expressionIdMapping = new Dictionary<int, Expression>();

        var sourceApplicationId = context.SourceApplication.Id;
        // Bookmarks the caller has already handled; the bookmark copy below excludes them, and so
        // does the bookmark action copy.
        var bookMarkOldIds = context.OrigIdToNewBookmarkMap.Select(s => s.Key);
        var duplicateApplicationId = context.DuplicatedApplication.Id;

        // Filter ids referenced by bookmarks and by user filters; an id may appear more than once,
        // which only feeds the Contains test below.
        var originalDimensionFilterIds = new List<int>();
        var newDimensionFilterOrigIds = new Dictionary<int, DimensionFilter>();
        // Maps each original field id to its new field across all dashboards; sorts, pivot
        // settings and heat map settings find their new field here.
        var newDashboardItemFieldsWithOrigIds = new Dictionary<int, DashboardItemField>();
        // Filled only for items that have base view settings, because sorts are copied inside the
        // base settings loop.
        var newDashboardItemSortWithOriginalIds = new Dictionary<int, DashboardItemSort>();

        // These four maps feed the bookmark copy and ReplaceDashboardItemActionsAsync.
        var origIdToNewDashboardMap = new Dictionary<int, Dashboard>();
        var origIdToNewBookmarkMap = new Dictionary<int, FilterBookmark>();
        var origIdToNewImageSettingsMap = new Dictionary<int, DashboardItemImageViewSettings>();
        var origIdToNewButtonSettingsMap = new Dictionary<int, DashboardItemButtonViewSettings>();

        foreach (var dashboard in originalDashboards)
        {
            cToken.ThrowIfCancellationRequested();

            // OriginalId keeps the source dashboard id on the copy. The application is set through
            // the navigation, so its key comes from the duplicated application on save.
            var newAppDashboard = new Dashboard
            {
                OwnerId = dashboard.OwnerId,
                Application = context.DuplicatedApplication,
                IsPublic = dashboard.IsPublic,
                Name = dashboard.Name,
                Description = dashboard.Description,
                Icon = dashboard.Icon,
                SortOrder = dashboard.SortOrder,
                Type = dashboard.Type,
                OriginalId = dashboard.Id
            };

            _db.Dashboards.Add(newAppDashboard);
            origIdToNewDashboardMap.Add(dashboard.Id, newAppDashboard);

            foreach (var item in dashboard.Items)
            {
                cToken.ThrowIfCancellationRequested();

                // The source items come without their fields; load them with their dimension,
                // measure and expression.
                await _db.Entry(item).Collection(x => x.DashboardItemFields).Query()
                    .Include(x => x.DashboardItemDimension)
                    .Include(x => x.DashboardItemMeasure)
                    .ThenInclude(x => x!.Expression)
                    .LoadAsync(cToken);

                // Keyed by original field id. Each new field first borrows the source's dimension
                // and measure entities and ids; the loop further down swaps the navigations for
                // clones. DashboardItemId still holds the source item id at this point.
                var fields = item.DashboardItemFields
                    .ToDictionary(x => x.Id, x => new DashboardItemField()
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
                    });

                // Builds one clone per original dimension id, so ToDictionary throws if two fields
                // of an item share a dimension id. For example, if FieldsMapping maps 12 to a
                // field with Id 40, a dimension on field 12 gets 40, a dimension on unmapped field
                // 13 keeps 13, and null stays null.
                var itemCloneDimensions = fields.Where(x => x.Value.DashboardItemDimensionId.HasValue)
                    .ToDictionary(x => x.Value.DashboardItemDimensionId!.Value, x => new DashboardItemDimension()
                    {
                        DataSetFieldId = x.Value.DashboardItemDimension!.DataSetFieldId is null
                            ? null
                            : context.FieldsMapping.TryGetValue(x.Value.DashboardItemDimension.DataSetFieldId.Value, out var dataSetField) ? dataSetField.Id : x.Value.DashboardItemDimension.DataSetFieldId,
                        DimensionType = x.Value.DashboardItemDimension.DimensionType,
                    });

                // ExpressionId still holds the source id. The Expression navigation becomes Item1
                // of the public mapping when the id is public, otherwise a clone of the loaded
                // source expression, or null when the measure has none.
                var itemCloneMeasures = fields.Where(x => x.Value.DashboardItemMeasureId.HasValue)
                    .ToDictionary(x => x.Value.DashboardItemMeasureId!.Value, x => new DashboardItemMeasure()
                    {
                        ExpressionId = x.Value.DashboardItemMeasure!.ExpressionId,
                        Expression = x.Value.DashboardItemMeasure.ExpressionId is not null && context.ExpressionsPublicMapping.TryGetValue(x.Value.DashboardItemMeasure.ExpressionId.Value, out var value) ? value.Item1 : x.Value.DashboardItemMeasure.Expression?.Clone(),
                        MeasureType = x.Value.DashboardItemMeasure.MeasureType
                    });

                // Only private expressions get their own rows. Public ids are filtered out, and
                // DistinctBy keeps the first clone when several measures of the item share an
                // expression id.
                var itemExpressions = itemCloneMeasures
                    .Where(w => w.Value.ExpressionId.HasValue && !expressionsPublicOrigIds.Contains(w.Value.ExpressionId.Value))
                    .DistinctBy(w => w.Value.ExpressionId!.Value)
                    .ToDictionary(w => w.Value.ExpressionId!.Value, w => w.Value.Expression!);

                // Skips ids already cloned for an earlier item or dashboard, so each source
                // expression is added to the context once.
                foreach (var expression in itemExpressions.Where(x => !expressionIdMapping.ContainsKey(x.Key)))
                {
                    cToken.ThrowIfCancellationRequested();

                    expressionIdMapping.Add(expression.Key, expression.Value);
                    _db.Set<Expression>().Add(expression.Value);
                }

                // Swaps each field's borrowed navigations for the clones built above, looked up by
                // the source dimension and measure ids, then records the field under its original
                // id.
                foreach (var c in fields)
                {
                    var old = c.Key;
                    var newField = c.Value;

                    cToken.ThrowIfCancellationRequested();

                    if (newField.DashboardItemDimensionId is not null)
                        newField.DashboardItemDimension = itemCloneDimensions[newField.DashboardItemDimensionId.Value];

                    if (newField.DashboardItemMeasureId is not null)
                        newField.DashboardItemMeasure = itemCloneMeasures[newField.DashboardItemMeasureId.Value];

                    _db.Set<DashboardItemField>().Add(newField);

                    newDashboardItemFieldsWithOrigIds.Add(old, newField);
                }

                // Dimensions and measures are also added explicitly, even though the fields added
                // above already reach them.
                foreach (var c in itemCloneDimensions)
                {
                    cToken.ThrowIfCancellationRequested();

                    _db.Set<DashboardItemDimension>().Add(c.Value);
                }

                foreach (var c in itemCloneMeasures)
                {
                    cToken.ThrowIfCancellationRequested();

                    _db.Set<DashboardItemMeasure>().Add(c.Value);
                }

                // ToNewDashboardItem builds the new item for the new dashboard from the field map,
                // the expression map and the public expressions.
                var newRdlItem = item.ToNewDashboardItem(
                    dashboard: newAppDashboard,
                    fieldsMapping: fields,
                    expressionsMapping: expressionIdMapping,
                    publicMeasures: context.ExpressionsPublicMapping);

                originalToNewDashboardItemMapping.Add(item.Id, newRdlItem);
            }

            // Each copied child joins its copied parent's ChildItems, read below to set ParentItemId.
            foreach (var child in dashboard.Items.Where(i => i.ParentItemId.HasValue && originalToNewDashboardItemMapping.ContainsKey(i.ParentItemId.Value)))
            {
                originalToNewDashboardItemMapping[child.ParentItemId!.Value].ChildItems.Add(originalToNewDashboardItemMapping[child.Id]);
            }

            // The new items are added through the new dashboard's Items collection. This save
            // assigns keys to the dashboard, items, fields, dimensions, measures and expressions;
            // the settings below use those keys as plain foreign keys.
            _db.Set<DashboardItem>().AddRange(newAppDashboard.Items);
            await _db.SaveChangesAsync(cToken);

            // Loaded untracked, so the source rows stay out of the change tracker. The filter on
            // the source dashboard id keeps only this dashboard's items, each of which has an
            // entry in originalToNewDashboardItemMapping.
            List<DashboardItemBaseViewSettings> baseSettingsForDup = await _db.Set<DashboardItemBaseViewSettings>()
                .Where(w => w.DashboardItem.Dashboard.Id == dashboard.Id)
                .Include(x => x.DashboardItem)
                .ThenInclude(x => x.Dashboard)
                .AsSplitQuery()
                .AsNoTracking()
                .ToListAsync(cToken);

            // Explorations reuses the document loaded above; it does not build a new one.
            var newBaseSettings = baseSettingsForDup.ToDictionary(s => s.Id, s => new DashboardItemBaseViewSettings()
            {
                DashboardItemId = originalToNewDashboardItemMapping[s.DashboardItemId].Id,
                X = s.X,
                Y = s.Y,
                Width = s.Width,
                Height = s.Height,
                Explorations = s.Explorations,
                ZIndex = s.ZIndex
            });

            _db.Set<DashboardItemBaseViewSettings>().AddRange(newBaseSettings.Values);
            // Gives each new base setting its Id, which the image, variable control and button
            // settings below need.
            await _db.SaveChangesAsync(cToken);

            // For each source base setting, its image, variable control and button settings and
            // its item's field sorts are copied onto the new base setting looked up by original
            // id.
            foreach (var baseSetting in baseSettingsForDup)
            {
                cToken.ThrowIfCancellationRequested();

                var originalBaseId = baseSetting.Id;
                var newBaseSetting = newBaseSettings[originalBaseId];

                // The copy points to the new base setting and takes the source's Uploads value.
                // The map records it for the image actions copied later.
                var imageSettings = (await _db.Set<DashboardItemImageViewSettings>()
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .ToListAsync(cToken))
                    .ToDictionary(x => x.Id, x => new DashboardItemImageViewSettings()
                    {
                        DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                        Uploads = x.Uploads
                    });

                foreach (var imageSetting in imageSettings)
                {
                    origIdToNewImageSettingsMap.Add(imageSetting.Key, imageSetting.Value);
                }

                _db.Set<DashboardItemImageViewSettings>().AddRange(imageSettings.Values);

                // Only ExpressionId is projected. An expression cloned above maps to its new Id,
                // saved earlier; a public or other unmapped id is kept, and null stays null.
                var variableControlSettings = await _db.Set<DashboardItemVariableControlViewSettings>()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .Select(x => new { x.ExpressionId })
                    .ToListAsync(cToken);

                _db.Set<DashboardItemVariableControlViewSettings>().AddRange(variableControlSettings.Select(x => new DashboardItemVariableControlViewSettings()
                {
                    DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                    ExpressionId = x.ExpressionId is null ? null : expressionIdMapping.TryGetValue(x.ExpressionId.Value, out var expression) ? expression.Id : x.ExpressionId.Value
                }));

                // Buttons copy only their link to the base setting. Their actions are copied later
                // in ReplaceDashboardItemActionsAsync through origIdToNewButtonSettingsMap.
                var buttonSettings = (await _db.Set<DashboardItemButtonViewSettings>()
                        .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                        .AsNoTracking()
                        .ToListAsync(cToken))
                    .ToDictionary(x => x.Id, x => new DashboardItemButtonViewSettings()
                    {
                        DashboardItemBaseViewSettingsId = newBaseSetting.Id
                    });

                foreach (var buttonSetting in buttonSettings)
                {
                    origIdToNewButtonSettingsMap.Add(buttonSetting.Key, buttonSetting.Value);
                }

                _db.Set<DashboardItemButtonViewSettings>().AddRange(buttonSettings.Values);

                // The sorts of the item's fields.
                {
                    // Sorts are found through the source item id of the base setting.
                    // DashboardItemFieldId takes the saved Id of the new field. TargetFieldId is
                    // remapped when it names a copied field and kept otherwise; for example, 7
                    // becomes the new Id of field 7's copy.
                    var sorts = (await _db.Set<DashboardItemSort>()
                            .Where(x => x.DashboardItemField.DashboardItemId == baseSetting.DashboardItemId)
                            .AsNoTracking()
                            .ToListAsync(cToken))
                        .ToDictionary(x => x.Id, x => new DashboardItemSort()
                    {
                        DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                        SortType = x.SortType,
                        TargetFieldId = x.TargetFieldId is null ? null : newDashboardItemFieldsWithOrigIds.TryGetValue(x.TargetFieldId.Value, out var targetField) ? targetField.Id : x.TargetFieldId.Value,
                        IsTargetRelated = x.IsTargetRelated
                    });

                    foreach (var sort in sorts)
                    {
                        newDashboardItemSortWithOriginalIds.Add(sort.Key, sort.Value);
                    }

                    _db.Set<DashboardItemSort>().AddRange(sorts.Values);
                }
            }

            // Saves this dashboard's image, variable control and button settings and its sorts,
            // which gives them the Ids that the data settings and actions after the loop rely on.
            await _db.SaveChangesAsync(cToken);
        }

        // Every sort saved in the loop now has an Id above zero and is marked Modified, so the
        // save below writes its columns again.
        foreach (var i in newDashboardItemSortWithOriginalIds.Values)
        {
            if (i.Id > 0)
                _db.Entry(i).State = EntityState.Modified;
        }

        // Parent items now have database Ids, so each child takes its parent's Id. The children
        // are tracked, so the save below writes the change.
        origIdToNewDashboardMap.Values
            .SelectMany(d => d.Items)
            .Where(i => !i.ChildItems.IsNullOrEmpty())
            .SelectMany(i => i.ChildItems!, (parent, child) => (parent.Id, child))
            .ToList()
            .ForEach(x => x.Item2.ParentItemId = x.Item1);

        // Loads field references of the cloned expressions only, since public expressions are not
        // in expressionIdMapping. Each copy points to the new expression and to the remapped data
        // set field, or to the same field id when FieldsMapping has no entry.
        var fieldReferences = await _db.Set<ExpressionFieldReference>()
            .Where(r => expressionIdMapping.Keys.Contains(r.ExpressionId))
            .AsNoTracking()
            .ToListAsync(cToken);

        _db.Set<ExpressionFieldReference>().AddRange(fieldReferences.Select(r => new ExpressionFieldReference()
        {
            ExpressionId = expressionIdMapping[r.ExpressionId].Id,
            DataSetFieldId = context.FieldsMapping.GetValueOrDefault(r.DataSetFieldId)?.Id ?? r.DataSetFieldId
        }));

        // A nested reference is copied only when both parent and child were cloned; a link from or
        // to a public or unmapped expression is dropped.
        var nestedReferences = await _db.Set<NestedExpressionReference>()
            .Where(r => expressionIdMapping.Keys.Contains(r.ParentId) && expressionIdMapping.Keys.Contains(r.ChildId))
            .AsNoTracking()
            .ToListAsync(cToken);

        _db.Set<NestedExpressionReference>().AddRange(nestedReferences.Select(r => new NestedExpressionReference()
        {
            ParentId = expressionIdMapping[r.ParentId].Id,
            ChildId = expressionIdMapping[r.ChildId].Id
        }));

        // Copies pivot data settings of every copied field, with the new field and sort set as
        // navigations. SortId must name a sort copied in the dashboard loop, which covers only
        // items with base view settings, or the indexer throws KeyNotFoundException.
        var pivotDataSettings = await _db.Set<DashboardItemFieldPivotDataSettings>()
            .Where(s => newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId))
            .AsNoTracking()
            .ToListAsync(cToken);

        _db.Set<DashboardItemFieldPivotDataSettings>()
            .AddRange(pivotDataSettings
                .Select(s => new DashboardItemFieldPivotDataSettings()
                {
                    DashboardItemField = newDashboardItemFieldsWithOrigIds[s.DashboardItemFieldId],
                    Sort = newDashboardItemSortWithOriginalIds[s.SortId],
                    ApplyFor = s.ApplyFor,
                    Key = s.Key,
                    SortingColumnStack = s.SortingColumnStack
                }));

        // Heat map settings follow the same rule as pivot settings: field and sort both come from
        // the maps by original id.
        var heatMapDataSettings = await _db.Set<DashboardItemFieldHeatMapDataSettings>()
            .Where(s => newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId))
            .AsNoTracking()
            .ToListAsync(cToken);

        _db.Set<DashboardItemFieldHeatMapDataSettings>()
            .AddRange(heatMapDataSettings
                .Select(s => new DashboardItemFieldHeatMapDataSettings()
                {
                    DashboardItemField = newDashboardItemFieldsWithOrigIds[s.DashboardItemFieldId],
                    Sort = newDashboardItemSortWithOriginalIds[s.SortId],
                    ApplyForAxis = s.ApplyForAxis
                }));

        // Writes the references, the data settings, the ParentItemId changes and the Modified
        // sorts in one save.
        await _db.SaveChangesAsync(cToken);

        // The conditional formats and displays of the copied items are copied onto the new items;
        // the services rebind the rules' source fields to the new items' fields.
        if (!originalToNewDashboardItemMapping.IsNullOrEmpty())
        {
            await _conditionalFormatService.DuplicateFormatsAsync(originalToNewDashboardItemMapping, cToken);
            await _conditionalDisplayService.DuplicateDisplaysAsync(originalToNewDashboardItemMapping, cToken);
        }

        // Loads all bookmarks of the source application, deleted or not, with their filters; they
        // serve only to collect the dimension filters they reference.
        var sourceFilterBookmarks = await _db.Set<FilterBookmark>()
            .Where(x => x.ApplicationId == sourceApplicationId)
            .Include(x => x.Filters)
            .AsNoTracking()
            .ToListAsync(cToken);

        // User filters stored for the source application, copied below for the duplicate.
        var sourceFirstVisitUserFilters = await _db.Set<UserFilter>()
            .Where(x => x.ApplicationId == sourceApplicationId)
            .AsNoTracking()
            .ToListAsync(cToken);

        // Bookmark filter ids and user filter ids go into one list, so their dimension filters
        // load in a single query.
        foreach (var filterBookmark in sourceFilterBookmarks)
        {
            foreach (var userFilter in filterBookmark.Filters)
            {
                originalDimensionFilterIds.Add(userFilter.FilterId);
            }
        }

        foreach (var userFilter in sourceFirstVisitUserFilters)
        {
            originalDimensionFilterIds.Add(userFilter.FilterId);
        }

        var originalDimensionFilters = await _db.Set<DimensionFilter>()
            .Where(x => originalDimensionFilterIds.Contains(x.Id))
            .AsNoTracking()
            .ToListAsync(cToken);

        // Copies each referenced dimension filter once, even when several bookmarks or user
        // filters use it; DataSetFieldId is remapped through FieldsMapping or kept.
        var newDimensionFilters = originalDimensionFilters.ToDictionary(x => x.Id, x => new DimensionFilter()
        {
            DataSetFieldId = context.FieldsMapping.GetValueOrDefault(x.DataSetFieldId)?.Id ?? x.DataSetFieldId,
            Type = x.Type,
            Values = x.Values,
        });

        foreach (var newDimFilter in newDimensionFilters)
        {
            newDimensionFilterOrigIds.Add(newDimFilter.Key, newDimFilter.Value);
        }

        _db.Set<DimensionFilter>().AddRange(newDimensionFilterOrigIds.Values);

        // Gives the new dimension filters Ids for the user filters below.
        await _db.SaveChangesAsync(cToken);

        if (sourceFirstVisitUserFilters.Count > 0)
        {
            // A user filter whose filter row was not found has no map entry and is skipped. The
            // copies keep the user id and point to the duplicate; the save after the bookmark copy
            // writes them.
            var newFirstVisitUserFilters = sourceFirstVisitUserFilters.Where(f => newDimensionFilterOrigIds.ContainsKey(f.FilterId)).ToList();

            _db.Set<UserFilter>().AddRange(newFirstVisitUserFilters
                .Select(f => new UserFilter()
                {
                    ApplicationId = duplicateApplicationId,
                    FilterId = newDimensionFilterOrigIds[f.FilterId].Id,
                    UserId = f.UserId
                }));
        }

        // Public bookmarks from OrigIdToNewBookmarkMap and deleted bookmarks are left out.
        var sourceBookmarks = await _db.Set<FilterBookmark>()
            .Where(x => x.Application.Id == sourceApplicationId && !x.IsDeleted && !bookMarkOldIds.Contains(x.Id))
            .AsNoTracking()
            .ToListAsync(cToken);

        foreach (var filterBookmark in sourceBookmarks)
        {
            cToken.ThrowIfCancellationRequested();

            var newBookmark = filterBookmark.Clone();

            // A bookmark of a copied dashboard moves to the new dashboard through UpdateBookmarks.
            // Any other bookmark keeps the DashboardId its clone carries and is added directly to
            // the duplicate application.
            if (origIdToNewDashboardMap.TryGetValue(filterBookmark.DashboardId, out var bookmarkDashboard))
            {
                UpdateBookmarks(newBookmark, context.DuplicatedApplication, bookmarkDashboard);
            }
            else
            {
                newBookmark.Application = context.DuplicatedApplication;
                _db.Set<FilterBookmark>().Add(newBookmark);
            }

            // Only the bookmarks copied here enter the map that retargets bookmark actions.
            origIdToNewBookmarkMap.Add(filterBookmark.Id, newBookmark);
        }

        // Assigns the new bookmark Ids that ReplaceDashboardItemActionsAsync reads.
        await _db.SaveChangesAsync(cToken);

        // Runs last because it needs the saved Ids of dashboards, image and button settings, and
        // bookmarks.
        await ReplaceDashboardItemActionsAsync(origIdToNewBookmarkMap, origIdToNewDashboardMap, origIdToNewImageSettingsMap, origIdToNewButtonSettingsMap, cToken);

        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Copies the navigation and bookmark actions of copied buttons and images and translates every
    /// id through the maps passed in. All four maps must hold saved entities, because their Id
    /// values are written as foreign keys.
    /// </summary>
    private async Task ReplaceDashboardItemActionsAsync(Dictionary<int, FilterBookmark> origIdToNewBookmarkMap, Dictionary<int, Dashboard> origIdToNewDashboardMap, Dictionary<int, DashboardItemImageViewSettings> origIdToNewImageSettingsMap, Dictionary<int, DashboardItemButtonViewSettings> origIdToNewButtonSettingsMap, CancellationToken cToken)
    {
        cToken.ThrowIfCancellationRequested();

        // Only actions of the copied buttons and images are copied. An action that opens a
        // dashboard not copied in this run is left out.
        List<NavigationAction> existingOpenDashboardActions = await _db.Set<NavigationAction>()
            .Where(x => (!x.DashboardId.HasValue || origIdToNewDashboardMap.Keys.Contains(x.DashboardId.Value))
                        && ((x.DashboardItemButtonViewSettingsId.HasValue && origIdToNewButtonSettingsMap.Keys.Contains(x.DashboardItemButtonViewSettingsId.Value))
                            || (x.DashboardItemImageViewSettingsId.HasValue && origIdToNewImageSettingsMap.Keys.Contains(x.DashboardItemImageViewSettingsId.Value))))
            .AsNoTracking()
            .ToListAsync(cToken);

        // Each id is swapped for the new entity's Id. For example, an action on button setting 5
        // gets the Id of the copy of 5, and an action without a dashboard keeps a null
        // DashboardId.
        _db.Set<NavigationAction>().AddRange(existingOpenDashboardActions.Select(actionOpenDashboard => new NavigationAction()
        {
            DashboardItemActionType = actionOpenDashboard.DashboardItemActionType,
            DashboardItemButtonViewSettingsId = actionOpenDashboard.DashboardItemButtonViewSettingsId.HasValue ? origIdToNewButtonSettingsMap[actionOpenDashboard.DashboardItemButtonViewSettingsId.Value].Id : null,
            DashboardItemImageViewSettingsId = actionOpenDashboard.DashboardItemImageViewSettingsId.HasValue ? origIdToNewImageSettingsMap[actionOpenDashboard.DashboardItemImageViewSettingsId.Value].Id : null,
            DashboardId = actionOpenDashboard.DashboardId.HasValue ? origIdToNewDashboardMap[actionOpenDashboard.DashboardId.Value].Id : null
        }));

        // The target bookmark must be in origIdToNewBookmarkMap, which holds no public or deleted
        // bookmarks. An action whose bookmark is outside the map is left out.
        List<DashboardItemBookmarkAction> existingApplyFilterBookmarkActions = await _db.Set<DashboardItemBookmarkAction>()
            .Where(x => x.FilterBookmarkId.HasValue && origIdToNewBookmarkMap.Keys.Contains(x.FilterBookmarkId.Value)
                        && ((x.DashboardItemButtonViewSettingsId.HasValue && origIdToNewButtonSettingsMap.Keys.Contains(x.DashboardItemButtonViewSettingsId.Value))
                            || (x.DashboardItemImageViewSettingsId.HasValue && origIdToNewImageSettingsMap.Keys.Contains(x.DashboardItemImageViewSettingsId.Value))))
            .AsNoTracking()
            .ToListAsync(cToken);

        // FilterBookmarkId always has a map entry here, because the query required one.
        _db.Set<DashboardItemBookmarkAction>().AddRange(existingApplyFilterBookmarkActions.Select(actionApplyBookmark => new DashboardItemBookmarkAction()
        {
            DashboardItemActionType = actionApplyBookmark.DashboardItemActionType,
            DashboardItemButtonViewSettingsId = actionApplyBookmark.DashboardItemButtonViewSettingsId.HasValue ? origIdToNewButtonSettingsMap[actionApplyBookmark.DashboardItemButtonViewSettingsId.Value].Id : null,
            DashboardItemImageViewSettingsId = actionApplyBookmark.DashboardItemImageViewSettingsId.HasValue ? origIdToNewImageSettingsMap[actionApplyBookmark.DashboardItemImageViewSettingsId.Value].Id : null,
            FilterBookmarkId = origIdToNewBookmarkMap[actionApplyBookmark.FilterBookmarkId!.Value].Id
        }));

        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Moves a cloned bookmark onto the duplicate. DashboardId is reset to 0 so it no longer names
    /// the source dashboard. Adding the bookmark to the new dashboard's FilterBookmarks lets the
    /// context track it as added and set the key from that dashboard on save.
    /// </summary>
    private static void UpdateBookmarks(FilterBookmark bookmark, ZaldeTec.Database.Entities.Application app, Dashboard dashboard)
    {
        bookmark.Application = app;
        bookmark.DashboardId = 0;
        dashboard.FilterBookmarks.Add(bookmark);
    }
}
