/*
 * Reads, writes and deletes dashboard items together with the presets, conditional formats and
 * reference lines that belong to a dashboard, all through the one ZaldeTecContext. Queries select
 * rows by dashboard id or item id. Entity results are either returned as they are or passed to the
 * _subOperationsRepository or _subOperationsViewModel mappers to get repository or view models.
 * Deletion of items goes through DeleteSingleDashboardItemAsync, one id at a time, and returns at
 * the first error. Writes that rebuild a collection remove the dashboard's old rows and insert new
 * ones, then save both in a single SaveChangesAsync.
 */
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Entities.Report;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Infrastructure.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.BaseModels;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.ItemTypes.Configs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.ItemTypes.Configs.Axis;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.ItemTypes.Configs.Chart;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.SystemObjects;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.RunLog;
using ZaldeTec.Formulas.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.DataConfigAdditional;
using ZaldeTec.Repositories.RepositoryModel.ItemTypes.Configs;
using ZaldeTec.Repositories.RepositoryModel.ItemTypes.Configs.Chart;
using ZaldeTec.Repositories.RepositoryModel.Source;
using ZaldeTec.Repositories.Result;
using ZaldeTec.Repositories.Result.Helpers;
using ZaldeTec.Repositories.RetrieveQuery;
using ZaldeTec.Repositories.RetrieveQuery.ItemTypes.Choropleth;
using ZaldeTec.Repositories.RetrieveQuery.ItemTypes.KPI;
using ZaldeTec.Repositories.RetrieveQuery.ItemTypes.ListItem;
using ZaldeTec.Repositories.RetrieveQuery.ItemTypes.Pivot;
using ZaldeTec.Repositories.RetrieveQuery.ItemTypes.Timeline;
using ZaldeTec.Repositories.RetrieveQuery.Params.Source;
using ZaldeTec.Repositories.RetrieveQuery.RunArgModels;
using ZaldeTec.ViewModels.ConnectionString.DataTransferObjects;
using ZaldeTec.ViewModels.Dashboard.Header;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Dashboard.Item.SingleSource;
using ZaldeTec.ViewModels.Util;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService(ZaldeTecContext db, ILogger<DashboardItemRepositoryService> logger)
{
    /// <summary>
    /// The context every method here shares. Entities loaded without AsNoTracking stay tracked in
    /// it, so any later SaveChangesAsync on this same context also writes changes made to them in
    /// earlier calls.
    /// </summary>
    private readonly ZaldeTecContext _db = db;
    private readonly ILogger<DashboardItemRepositoryService> _logger = logger;

    /// <summary>
    /// Deletes every item of the dashboard, one id at a time, in the order the query returns them.
    /// It does not build a hierarchy order first. The method stops at the first failed deletion,
    /// and items deleted before that failure stay deleted.
    /// </summary>
    public async Task<IOperationResult> DeleteAllDashboardItemsRecursivelyAsync(int dashboardId, CancellationToken cToken = default)
    {
        try
        {
            // Only Id is used by the loop below. The projection with AsNoTracking means no entity
            // is tracked before the individual deletions run.
            var dashboardItemsViewModel =  await _db.DashboardItems.AsNoTracking()
                                                               .Where(x => x.DashboardId == dashboardId)
                                                               .Select(x => new
                                                               {
                                                                   x.Id,
                                                                   x.ParentItemId,
                                                                   x.SourceConfig
                                                               })
                                                               .ToListAsync(cToken);

            foreach (var dashboardItem in dashboardItemsViewModel)
            {
                var result = await DeleteSingleDashboardItemAsync(dashboardItem.Id, cToken);

                // An error from one deletion is passed on with its exception, and the remaining
                // items are not attempted.
                if (result.Status == StatusOperation.Error)
                    return OperationResult.Error(result.Exception);
            }
            
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    /// <summary>
    /// Deletes the subtree rooted at dashboardItemId, root included if the helper returns it, in
    /// the order given by GetDashboardItemSubtreeIdsBottomUpAsync. It returns at the first failed
    /// deletion.
    /// </summary>
    public async Task<IOperationResult> DeleteSubDashboardItemsRecursivelyAsync(int dashboardItemId, CancellationToken cToken = default)
    {
        try
        {
            var subtreeIds = await GetDashboardItemSubtreeIdsBottomUpAsync(dashboardItemId, cToken);

            foreach (var subDashboardItemId in subtreeIds)
            {
                var result = await DeleteSingleDashboardItemAsync(subDashboardItemId, cToken);

                if (result.Status == StatusOperation.Error)
                    return OperationResult.Error(result.Exception);
            }
            
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Builds the deletion order for a subtree from a flat parent/child list with two queries. The
    /// first finds the root's dashboard. The second loads every (Id, ParentItemId) pair of that
    /// dashboard, and the helper turns that list into the ordered ids.
    /// </summary>
    private async Task<IReadOnlyList<int>> GetDashboardItemSubtreeIdsBottomUpAsync(int dashboardItemId, CancellationToken cToken = default)
    {
        var rootItem = await _db.DashboardItems.AsNoTracking()
            .Where(item => item.Id == dashboardItemId)
            .Select(item => new { item.Id, item.DashboardId })
            .FirstOrDefaultAsync(cToken);

        // If the root row does not exist, the id alone is returned, so the caller still makes one
        // deletion attempt for it instead of silently doing nothing.
        if (rootItem == null) return new[] { dashboardItemId }; // fallback

        // Every node of the dashboard is loaded, not only the descendants, because the helper
        // walks parent links in memory. This costs one query in place of one query per tree level.
        var allItemsOfDashboardQuery = await _db.DashboardItems.AsNoTracking()
            .Where(item => item.DashboardId == rootItem.DashboardId)
            .Select(item => new DashboardItemHierarchyNode(item.Id, item.ParentItemId))
            .ToListAsync(cToken);

        var subtreeIds = DashboardItemTreeTraversalHelper.GetBottomUpIds(dashboardItemId, allItemsOfDashboardQuery);

        return subtreeIds;
    }

    /// <summary>
    /// Returns tracked entities, so changes the caller makes to them are written by a later
    /// SaveChangesAsync on this context.
    /// </summary>
    public async Task<List<DashboardItem>> GetItemsConfigByDashboardAsync(int dashboardId, CancellationToken cToken = default)
    {
        var items = await _db.DashboardItems.Where(x => x.DashboardId == dashboardId)
                                            .ToListAsync(cToken);

        return items;
    }
    
    
    public async Task<List<DashboardItem>> GetItemsByDashboardAsync(int dashboardId, CancellationToken cToken = default)
    {
        var items = await _db.DashboardItems.Where(x => x.DashboardId == dashboardId)
                                            .ToListAsync(cToken);
        
        return items;
    }
    
    /// <summary>
    /// An empty list is returned both when the dashboard has no items and when mapping fails or
    /// throws. Only the exception case is logged.
    /// </summary>
    public async Task<List<DashboardItemModelRepository>> GetItemsByDashboardAsync(int dashboardId, bool useAsNoTracking, int? applicationId = null, CancellationToken cToken = default)
    {
        try
        {
            // Starting from the DbSet as IQueryable lets AsNoTracking be added only when
            // requested, while the same Where and ToListAsync serve both paths.
            IQueryable<DashboardItem> itemsQuery = _db.DashboardItems;
            
            if (useAsNoTracking)
                itemsQuery = itemsQuery.AsNoTracking();
            
            var items = await itemsQuery.Where(x => x.DashboardId == dashboardId)
                                        .ToListAsync(cToken);

            // The mapper receives the raw entities and the optional applicationId and returns the
            // repository models.
            var operation = await _subOperationsRepository.Dashboard.MapItemListToRepositoryModelAsync(dashboardId, items, applicationId, cToken);
            
            if (operation.Status == StatusOperation.Error)
                return [];

            return operation.Value;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in GetItemsByDashboardAsync");
            return [];
        }
    }
    
    /// <summary>
    /// Same loading and mapping as GetItemsByDashboardAsync. The difference is that failures come
    /// back as an error result carrying the exception, and the models are keyed by ItemKey.
    /// </summary>
    public async Task<OperationResult<IReadOnlyDictionary<string, DashboardItemModelRepository>>> GetItemsByDashboard_FullDetailsVersion_Async(int dashboardId, bool useAsNoTracking, int? applicationId = null, CancellationToken cToken = default)
    {
        try
        {
            IQueryable<DashboardItem> itemsQuery = _db.DashboardItems;
            
            if (useAsNoTracking)
                itemsQuery = itemsQuery.AsNoTracking();
            
            var items = await itemsQuery.Where(x => x.DashboardId == dashboardId)
                                        .ToListAsync(cToken);

            var operation = await _subOperationsRepository.Dashboard.MapItemListToRepositoryModelAsync(dashboardId, items, applicationId, cToken);
            
            if (operation.Status == StatusOperation.Error)
                return OperationResult<IReadOnlyDictionary<string, DashboardItemModelRepository>>.Error(null, operation.Exception);

            var listResult = operation.Value;
            
            // ToDictionary throws if two models share an ItemKey or a key is null. That exception
            // is caught below and returned as an error. For example, two items both keyed "kpi1"
            // give an error result, not a dictionary with one entry.
            return OperationResult<IReadOnlyDictionary<string, DashboardItemModelRepository>>.Success(listResult.ToDictionary(x => x.TypedParams.ItemKey, y => y));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in GetItemsByDashboardAsync");
            return OperationResult<IReadOnlyDictionary<string, DashboardItemModelRepository>>.Error(null, e);
        }
    }
    
    /// <summary>
    /// Projects straight to view models in the query, so the stored Config column arrives in the
    /// view model's Expanded property and no entities are tracked.
    /// </summary>
    public async Task<List<DashboardPresetViewModel>> GetPresetByDashboardAsync(int dashboardId, CancellationToken cToken = default)
    {
        var items = await _db.DashboardPresets.AsNoTracking()
                                              .Where(x => x.DashboardId == dashboardId)
                                              .Select(r => new DashboardPresetViewModel
                                              {
                                                  Id = r.Id,
                                                  Expanded = r.Config,
                                                  Identifier = r.Identifier,
                                                  DashboardId = r.DashboardId,
                                                  ThumbnailImage = r.ThumbnailImage
                                              })
                                              .ToListAsync(cToken);
        return items;
    }
    
    public async Task<List<DashboardPresetEntity>> GetPresetByDashboardWithNoTrakingAsync(int dashboardId, CancellationToken cToken = default)
    {
        var items = await _db.DashboardPresets
                             .AsNoTracking()
                             .Where(x => x.DashboardId == dashboardId)
                             .ToListAsync(cToken);

        return items;
    }
    
    /// <summary>
    /// A preset is identified by the pair (dashboardId, identifier). Null is returned when no
    /// preset matches that pair.
    /// </summary>
    public async Task<DashboardPresetEntity?> GetPresetByDashboardAndIdentifierWithNoTrakingAsync(int dashboardId, Guid identifier, CancellationToken cToken = default)
    {
        var items = await _db.DashboardPresets
                             .AsNoTracking()
                             .Where(x => x.DashboardId == dashboardId && x.Identifier==identifier)
                             .FirstOrDefaultAsync(cancellationToken: cToken);

        return items;
    }
    
    /// <summary>
    /// The formats are sorted by ExecutionOrder ascending, so callers receive them in the order
    /// they are meant to be applied. Equal orders keep no defined relative order.
    /// </summary>
    public async Task<OperationResult<List<ConditionalFormatViewModel>>> GetConditionalFormatsByDashboardAsync(int dashboardId, CancellationToken cToken = default)
    {
        try
        {
            // Entity columns map to view model properties with the S prefix, for example TextColor
            // to STextColor. AddOrEditConditionalFormatsAsync maps them back the other way.
            var items = await _db.ConditionalFormats.AsNoTracking()
                                                    .Where(x => x.DashboardId == dashboardId)
                                                    .OrderBy(x => x.ExecutionOrder)
                                                    .Select(x => new ConditionalFormatViewModel
                                                    {
                                                        Id = x.Id,
                                                        Identifier = x.Identifier,
                                                        DashboardId = x.DashboardId,
                                                        DashboardItemId = x.DashboardItemId,
                                                        ConditionOperator = x.ConditionOperator,
                                                        ConditionMatch = x.ConditionMatch,
                                                        ConditionMatch2 = x.ConditionMatch2,
                                                        ExecutionOrder = x.ExecutionOrder,
                                                        STextColor = x.TextColor,
                                                        SBackgroundColor = x.BackgroundColor,
                                                        SIconName = x.IconName,
                                                        SIconColor = x.IconColor,
                                                        SBarColor = x.BarColor,
                                                        SRowColor = x.RowColor,
                                                        SLineColor = x.LineColor,
                                                        SAreaColor = x.AreaColor,
                                                        SColor = x.Color,
                                                        SNoBorder = x.NoBorder,
                                                        SJustIfInstantMode = x.JustIfInstantMode,
                                                        SFieldIdentification = x.FieldIdentification,
                                                        SConditionScope = x.ConditionScope
                                                    })
                                                    .ToListAsync(cToken);

            return OperationResult<List<ConditionalFormatViewModel>>.Success(items);
        }
        catch (Exception e)
        {
            return OperationResult<List<ConditionalFormatViewModel>>.Error(null, e);
        }
    }

    /// <summary>
    /// Reference lines are returned in database order with no sorting. Query failures become an
    /// error result with a null value.
    /// </summary>
    public async Task<OperationResult<List<ReferenceLineViewModel>>> GetReferenceLinesByDashboardAsync(int dashboardId, CancellationToken cToken = default)
    {
        try
        {
            var items = await _db.ReferenceLines.AsNoTracking()
                                                .Where(x => x.DashboardId == dashboardId)
                                                .Select(x => new ReferenceLineViewModel
                                                {
                                                    Id = x.Id,
                                                    Identifier = x.Identifier,
                                                    DashboardId = x.DashboardId,
                                                    DashboardItemId = x.DashboardItemId,
                                                    Color = x.Color,
                                                    Label = x.Label,
                                                    IsPermanentAnnotation = x.IsPermanentAnnotation,
                                                    ReferenceLineX = x.ReferenceLineX,
                                                    ReferenceLineY = x.ReferenceLineY,
                                                    ReferenceLineYEnd = x.ReferenceLineYEnd,
                                                    ReferenceAreaX1 = x.ReferenceAreaX1,
                                                    ReferenceAreaX2 = x.ReferenceAreaX2,
                                                    ReferenceAreaY1 = x.ReferenceAreaY1,
                                                    ReferenceAreaY2 = x.ReferenceAreaY2,
                                                    LabelPosition = x.LabelPosition,
                                                    ReferenceLineXEnd = x.ReferenceLineXEnd,
                                                    EnableDynamicContextMenu = x.EnableDynamicContextMenu,
                                                    ReferenceLineType = x.ReferenceLineType,
                                                    ReferenceLineXFormula = x.ReferenceLineXFormula,
                                                    ReferenceLineYFormula = x.ReferenceLineYFormula
                                                })
                                                .ToListAsync(cToken);

            return OperationResult<List<ReferenceLineViewModel>>.Success(items);
        }
        catch (Exception e)
        {
            return OperationResult<List<ReferenceLineViewModel>>.Error(null, e);
        }
    }
    
    
    /// <summary>
    /// Null stands for four outcomes: no row, mapping error, null mapped value, or exception.
    /// Callers that need to tell them apart should use GetItemConfig_RepositoryModelOrDefaultAsync.
    /// </summary>
    public async Task<DashboardItemModelRepository?> GetItemOrDefaultAsync(int itemId, bool useAsNoTracking, int? applicationId = null, CancellationToken cToken = default)
    {
        try
        {
            IQueryable<DashboardItem> itemsQuery = _db.DashboardItems;
            
            if (useAsNoTracking)
                itemsQuery = itemsQuery.AsNoTracking();
            
            var item = await itemsQuery.Where(x => x.Id == itemId)
                                       .FirstOrDefaultAsync(cToken);
            
            if(item == null) return null;

            // The item's own DashboardId is passed to the mapper, so the caller needs to know only
            // the item id.
            var operation = await _subOperationsRepository.Dashboard.MapItemToRepositoryModelAsync(item.DashboardId, item, applicationId, cToken);
            
            return operation.Status == StatusOperation.Error || operation.IsValueNull ? null : operation.Value;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getting single item by id");
            return null;
        }
    }

    public async Task<DashboardItem?> GetItemEntityOrDefaultAsync(int itemId, bool useAsNoTracking, CancellationToken cToken = default)
    {
        try
        {
            IQueryable<DashboardItem> itemsQuery = _db.DashboardItems;
            
            if (useAsNoTracking)
                itemsQuery = itemsQuery.AsNoTracking();
            
            var item = await itemsQuery.Where(x => x.Id == itemId)
                                        .FirstOrDefaultAsync(cToken);
            
            if(item == null) return null;

            return item;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getting single item by id");
            return null;
        }
    }
    
    /// <summary>
    /// Returns tracked entities keyed by id. Ids that match no row are simply missing from the
    /// dictionary, and any exception produces an empty dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, DashboardItem>> GetItemsEntityByIdsAsync(IEnumerable<int> itemIds, CancellationToken cToken = default)
    {
        try
        {
            // Removing duplicates shortens the IN list sent to the database. For input [5, 5, 7]
            // the query filters on [5, 7].
            var itemsIdsDistinct = itemIds.Distinct().ToArray();
            
            // An empty id list returns at once, without a round trip to the database.
            if (itemsIdsDistinct.Length == 0) 
                return new Dictionary<int, DashboardItem>();
            
            var itemsList = await _db.DashboardItems.Where(x => itemsIdsDistinct.Contains(x.Id))
                                                    .ToListAsync(cToken);

            return (IReadOnlyDictionary<int, DashboardItem>)itemsList.ToDictionary(x => x.Id, r => r);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getting single item by id");
            return new Dictionary<int, DashboardItem>();
        }
    }

    /// <summary>
    /// Both conditions must match, so an item that exists but belongs to another source returns
    /// null. The parameter order is sourceId first, then dashboardItemId.
    /// </summary>
    public async Task<DashboardItem?> GetDashboardItemEntityOrDefaultByDashboardItemIdAndSourceIdAsync(int sourceId, int dashboardItemId, CancellationToken cToken)
    {
        var dashboardItem = await _db.DashboardItems.AsNoTracking()
                                                    .Where(x => x.Id == dashboardItemId && x.SourceId == sourceId)
                                                    .FirstOrDefaultAsync(cancellationToken: cToken);

        return dashboardItem;
    }
    
    /// <summary>
    /// Returns success with an empty list when the dashboard has no items, so the mapper is never
    /// called with an empty input. A mapper error or a null value becomes an error result.
    /// </summary>
    public async Task<OperationResult<IReadOnlyList<DashboardItemViewModelTyped>>> GetItemConfig_List_ViewModelOrDefaultByDashboardIdAsync(int dashboardId, CancellationToken cToken = default)
    {
        try
        {
            var itemsQuery = await _db.DashboardItems.Where(x => x.DashboardId == dashboardId)
                                                     .ToListAsync(cToken);

            if (itemsQuery.Count == 0)
                return OperationResult<IReadOnlyList<DashboardItemViewModelTyped>>.Success([]);

            var operation = await _subOperationsRepository.DashboardItem.MapItemOnlyConfigListViewModelAsync(dashboardId, itemsQuery, cToken);
            
            return operation.Status == StatusOperation.Error || operation.IsValueNull ? OperationResult<IReadOnlyList<DashboardItemViewModelTyped>>.Error(null, operation.Exception) : OperationResult<IReadOnlyList<DashboardItemViewModelTyped>>.Success(operation.Value);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getting single item by id");
            return OperationResult<IReadOnlyList<DashboardItemViewModelTyped>>.Error(null, e);
        }
    }

    /// <summary>
    /// A missing item is a success with a null value. This is kept separate from an error result,
    /// which means mapping or querying failed. The query is tracked.
    /// </summary>
    public async Task<OperationResult<DashboardItemViewModelTyped?>> GetItemConfig_ViewModelOrDefaultAsync(int itemId, CancellationToken cToken = default)
    {
        try
        {
            var itemsQuery = _db.DashboardItems;
            
            var item = await itemsQuery.Where(x => x.Id == itemId)
                                       .FirstOrDefaultAsync(cToken);
            
            if (item == null) return OperationResult<DashboardItemViewModelTyped?>.Success(null);

            var operation = await _subOperationsRepository.DashboardItem.MapItemOnlyConfigToViewModelAsync(item.DashboardId, item, cToken);
            
            return operation.Status == StatusOperation.Error || operation.IsValueNull ? OperationResult<DashboardItemViewModelTyped?>.Error(null, operation.Exception) : OperationResult<DashboardItemViewModelTyped?>.Success(operation.Value);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getting single item by id");
            return OperationResult<DashboardItemViewModelTyped?>.Error(null, e);
        }
    }
    
    /// <summary>
    /// Follows the same rules as GetItemConfig_ViewModelOrDefaultAsync: no row gives success(null),
    /// a failed or null mapping gives an error. It produces the repository model instead of the
    /// view model.
    /// </summary>
    public async Task<OperationResult<DashboardItemModelRepository?>> GetItemConfig_RepositoryModelOrDefaultAsync(int itemId, CancellationToken cToken = default)
    {
        try
        {
            var itemsQuery = _db.DashboardItems;
            
            var item = await itemsQuery.Where(x => x.Id == itemId)
                                       .FirstOrDefaultAsync(cToken);
            
            if (item == null) return OperationResult<DashboardItemModelRepository?>.Success(null);

            var operation = await _subOperationsRepository.DashboardItem.MapItemOnlyConfigToRepositoryModelAsync(item.DashboardId, item, cToken);
            
            return operation.Status == StatusOperation.Error || operation.IsValueNull ? OperationResult<DashboardItemModelRepository?>.Error(null, operation.Exception) : OperationResult<DashboardItemModelRepository?>.Success(operation.Value);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in getting single item by id");
            return OperationResult<DashboardItemModelRepository?>.Error(null, e);
        }
    }

    /// <summary>
    /// Writes position and size for many items in one new ambient transaction. Items that cannot be
    /// loaded, or that have no Interactivity, are skipped and logged rather than failing the batch.
    /// </summary>
    public async Task<IOperationResult> SaveOrderItemsAsync(int dashboardId, List<DashboardItemViewModelTyped> dashboardItemsViewModel, CancellationToken cToken = default)
    {
        // RequiresNew keeps these writes out of any surrounding transaction. Async flow is needed
        // so the ambient transaction follows the awaits; without it, work after an await would run
        // outside the scope.
        using var transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, TransactionScopeAsyncFlowOption.Enabled);
        
        // Collects only the ids whose fields were actually changed, so the reload below leaves out
        // skipped items.
        var updatedItems = new LinkedList<int>();
        
        foreach (var itemViewModel in dashboardItemsViewModel)
        {
            // One query is made per view model, and it includes Interactivity because an item
            // without it is rejected. Exceptions in this loop are outside the try below, so they
            // propagate to the caller and the scope rolls back on dispose.
            var item = await _db.DashboardItems.Include(x => x.Interactivity)
                                               .FirstOrDefaultAsync(x => x.Id == itemViewModel.Id, cToken);
            
            if (item == null)
            {
                _logger.LogError("couldn't load item {Id} to save items positions", itemViewModel.Id);
                continue;
            }

            if (item.Interactivity == null)
            {
                _logger.LogError("couldn't load item {Id} to save items positions", itemViewModel.Id);
                continue;
            }
            
            item.PositionX = itemViewModel.Position.X;
            item.PositionY = itemViewModel.Position.Y;
            item.Width = itemViewModel.Width;
            item.Height = itemViewModel.Height;

            // Uses local server time, not UTC.
            item.LastUpdate = DateTime.Now;
            
            updatedItems.AddLast(itemViewModel.Id);
        }

        try
        {
            // All modified items are written in one SaveChangesAsync. If it throws, Complete is
            // never reached and disposing the scope rolls the changes back.
            await _db.SaveChangesAsync(cToken);
            
            // Marks the transaction to commit when the scope is disposed at method exit. From here
            // on, a mapping error still returns Error but does not undo the saved positions.
            transactionScope.Complete();
            
            var updatedItemsViewModel = await  _db.DashboardItems.Where(x => updatedItems.Contains(x.Id))
                                                                .Include(x => x.Interactivity)
                                                                .ToListAsync(cToken);
            

            // The updated items are reloaded with Interactivity and mapped. The mapped value is
            // not returned; only the mapping status decides the result.
            var result = await _subOperationsViewModel.Dashboard.MapItemToViewModelTypedAsync(null, dashboardId, updatedItemsViewModel, cToken: cToken);
            
            if (result.Status == StatusOperation.Error)
            {
                _logger.LogError("error saving items position {Exception}", result.Exception);
                
                return OperationResult.Error(result.Exception);
            }

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "error saving items position");
            return OperationResult.Error(e);
        }
    }
    
    /// <summary>
    /// The cast to int? makes a missing match return null instead of 0. For example, no item with
    /// that source identification gives null, not a valid-looking id 0.
    /// </summary>
    public async Task<int?> GetIdByDashboardItemAsync(int dashboardId, int sourceIdentification, CancellationToken cToken = default)
    {
        var dashboardItemId = await _db.DashboardItems.Where(x => x.DashboardId == dashboardId && x.SourceIdentificationId == sourceIdentification)
                                                      .Select(x => (int?) x.Id)
                                                      .FirstOrDefaultAsync(cToken);

        return dashboardItemId;
    }

    /// <summary>
    /// Changes one tracked item in the context without calling SaveChangesAsync, so the new
    /// position stays pending until SaveChangesAsync runs on this same context. A missing item or a
    /// missing Interactivity returns an error with no exception.
    /// </summary>
    public async Task<OperationResult> SaveOrderItemAsync(DashboardItemViewModelTyped itemViewModel, CancellationToken cToken = default)
    {
        var item = await _db.DashboardItems.Include(x => x.Interactivity)
                                           .FirstOrDefaultAsync(x => x.Id == itemViewModel.Id, cToken);

        if (item == null)
        {
            _logger.LogError("couldn't load item {Id} to save items positions", itemViewModel.Id);
            return OperationResult.Error(null);
        }
        
        if (item.Interactivity == null)
        {
            _logger.LogError("couldn't load item {Id} to save items positions", itemViewModel.Id);
            return OperationResult.Error(null);
        }
            
        item.PositionX = itemViewModel.Position.X;
        item.PositionY = itemViewModel.Position.Y;
        item.Width = itemViewModel.Width;
        item.Height = itemViewModel.Height;

        item.LastUpdate = DateTime.Now;
        
        return OperationResult.Success();
    }

    /// <summary>
    /// A preset that is not found returns an error with a null exception. Database exceptions are
    /// not caught and reach the caller.
    /// </summary>
    public async Task<OperationResult> RemovePresetAsync(int dashboardId, Guid identifier, CancellationToken cToken)
    {
        var dashboardPreset = await _db.DashboardPresets
                                       .Where(x => x.Identifier == identifier && x.DashboardId == dashboardId)
                                       .FirstOrDefaultAsync(cToken);

        if (dashboardPreset == null)
        {
            return OperationResult.Error(null);
        }

        _db.DashboardPresets.Remove(dashboardPreset);

        await _db.SaveChangesAsync(cToken);

        return OperationResult.Success();
    }

    /// <summary>
    /// Upsert keyed by (dashboardId, identifier). A new preset is created and added if none exists.
    /// Otherwise the tracked existing preset is changed, and one SaveChangesAsync writes either
    /// case.
    /// </summary>
    public async Task<OperationResult> AddOrEditPresetAsync(int dashboardId, Guid identifier, string expanded, CancellationToken cToken)
    {
        try
        {
            var dashboardPreset = await _db.DashboardPresets
                                           .Where(x => x.Identifier == identifier && x.DashboardId == dashboardId)
                                           .FirstOrDefaultAsync(cToken);

            if (dashboardPreset == null)
            {
                dashboardPreset = new DashboardPresetEntity
                {
                    Config = expanded,
                    DashboardId = dashboardId,
                    Identifier = identifier
                };
            
                _db.DashboardPresets.Add(dashboardPreset);
            }
            
            // For a new preset this repeats the value from the initializer; for an existing one it
            // is the line that applies the update.
            dashboardPreset.Config = expanded;
            
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Only an existing preset is updated. A missing one returns an error with no exception, and
    /// nothing is created.
    /// </summary>
    public async Task<OperationResult> UpdatePresetThumbnailImageAsync(int dashboardId, Guid identifier, string thumbnailImageBase64, CancellationToken cToken)
    {
        try
        {
            var dashboardPreset = await _db.DashboardPresets
                                           .Where(x => x.Identifier == identifier && x.DashboardId == dashboardId)
                                           .FirstOrDefaultAsync(cToken);

            if (dashboardPreset == null)
            {
                return OperationResult.Error(null);
            }
            
            dashboardPreset.ThumbnailImage = thumbnailImageBase64;
                        
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    /// <summary>
    /// Replaces the dashboard's whole set of conditional formats. An empty list therefore deletes
    /// them all.
    /// </summary>
    public async Task<OperationResult> AddOrEditConditionalFormatsAsync(int dashboardId, List<ConditionalFormatViewModel> conditionalFormatsModel, CancellationToken cToken)
    {
        try
        {
            // RemoveRange runs this query, tracks the matching rows and marks them deleted.
            // Nothing is removed in the database until the SaveChangesAsync below.
            var oldItems = _db.ConditionalFormats.Where(x => x.DashboardId == dashboardId);
            
            _db.ConditionalFormats.RemoveRange(oldItems);
            
            foreach (var conditionalFormat in conditionalFormatsModel)
            {
                // Id is not copied from the view model, so each format is inserted as a new row.
                // Identifier is carried over unchanged.
                var newItem = new ConditionalFormatEntity
                {
                    DashboardId = dashboardId,
                    ConditionOperator = conditionalFormat.ConditionOperator,
                    ConditionMatch = conditionalFormat.ConditionMatch,
                    ConditionMatch2 = conditionalFormat.ConditionMatch2,
                    ExecutionOrder = conditionalFormat.ExecutionOrder,
                    TextColor = conditionalFormat.STextColor,
                    IconColor = conditionalFormat.SIconColor,
                    ColorFormatType = conditionalFormat.ColorFormatType,
                    BackgroundColor = conditionalFormat.SBackgroundColor,
                    IconName = conditionalFormat.SIconName,
                    BarColor = conditionalFormat.SBarColor,
                    RowColor = conditionalFormat.SRowColor,
                    LineColor = conditionalFormat.SLineColor,
                    AreaColor = conditionalFormat.SAreaColor,
                    Color = conditionalFormat.SColor,
                    NoBorder = conditionalFormat.SNoBorder,
                    JustIfInstantMode = conditionalFormat.SJustIfInstantMode,
                    FieldIdentification = conditionalFormat.SFieldIdentification,
                    ConditionScope = conditionalFormat.SConditionScope,
                    Identifier = conditionalFormat.Identifier,
                };
                
                await _db.ConditionalFormats.AddAsync(newItem, cToken);
            }           

            // Deletes and inserts are sent in one SaveChangesAsync, so a failure leaves the
            // previous set in place rather than a partial mix.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Replaces all of the dashboard's reference lines in the same way as
    /// AddOrEditConditionalFormatsAsync: old rows are marked deleted, new rows are added, and both
    /// are saved together.
    /// </summary>
    public async Task<OperationResult> AddOrEditReferenceLinesAsync(int dashboardId, List<ReferenceLineViewModel> referenceLinesModel, CancellationToken cToken)
    {
        try
        {
            var oldItems = _db.ReferenceLines.Where(x => x.DashboardId == dashboardId);

            _db.ReferenceLines.RemoveRange(oldItems);

            foreach (var referenceLine in referenceLinesModel)
            {
                var newItem = new ReferenceLineEntity
                {
                    DashboardId = dashboardId,
                    DashboardItemId = referenceLine.DashboardItemId,
                    Color = referenceLine.Color.ToString(),
                    Label = referenceLine.Label,
                    IsPermanentAnnotation = referenceLine.IsPermanentAnnotation,
                    ReferenceLineX = referenceLine.ReferenceLineX,
                    ReferenceLineY = referenceLine.ReferenceLineY,
                    ReferenceLineYEnd = referenceLine.ReferenceLineYEnd,
                    ReferenceAreaX1 = referenceLine.ReferenceAreaX1,
                    ReferenceAreaX2 = referenceLine.ReferenceAreaX2,
                    ReferenceAreaY1 = referenceLine.ReferenceAreaY1,
                    ReferenceAreaY2 = referenceLine.ReferenceAreaY2,
                    LabelPosition = referenceLine.LabelPosition,
                    ReferenceLineXEnd = referenceLine.ReferenceLineXEnd,
                    EnableDynamicContextMenu = referenceLine.EnableDynamicContextMenu,
                    ReferenceLineType = referenceLine.ReferenceLineType,
                    ReferenceLineXFormula = referenceLine.ReferenceLineXFormula,
                    ReferenceLineYFormula = referenceLine.ReferenceLineYFormula,
                    Identifier = referenceLine.Identifier,
                };

                await _db.ReferenceLines.AddAsync(newItem, cToken);
            }

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    
    /// <summary>
    /// Loads and removes every preset of the dashboard. With no presets, SaveChangesAsync has
    /// nothing to write and success is still returned. Exceptions are not caught.
    /// </summary>
    public async Task<OperationResult> RemovePresetsAsync(int dashboardId,CancellationToken cToken)
    {
        var dashboardPresets = await _db.DashboardPresets
                                        .Where(x => x.DashboardId == dashboardId)
                                        .ToListAsync(cToken);
        
        _db.DashboardPresets.RemoveRange(dashboardPresets);

        await _db.SaveChangesAsync(cToken);
        return OperationResult.Success();
    }
}
