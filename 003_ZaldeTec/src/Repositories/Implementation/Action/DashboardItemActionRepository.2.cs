/*
 * Reads, creates, updates and deletes the actions attached to dashboard item buttons and images,
 * which are stored as bookmark, navigation and general action sets on an Entity Framework context.
 * GetAllWhereAsync runs three queries and merges them into one flat model list, finding each
 * action's owning dashboard item through either its button or its image view settings.
 * CreateRangeAsync and UpdateRangeAsync stage every change of a batch on the shared context and
 * commit them with one SaveChangesAsync at the end. Every method catches exceptions and returns
 * them as an error OperationResult instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Action;

/// <summary>Provides data-access operations for dashboard item actions (bookmark, navigate-internal, navigate-external).</summary>
public sealed class DashboardItemActionRepository(ZaldeTecDatabaseContext db) : IDashboardItemActionRepository
{
  /// <summary>Retrieves all dashboard item actions that belong to any of the dashboard items specified in <paramref name="filter"/>.</summary>
  /// <param name="filter">Filter containing the dashboard item IDs.</param>
  /// <param name="cToken">Cancellation token.</param>
  /// <returns>An operation result with a list of repository models, or not-found / error on failure.</returns>
  public async Task<OperationResult<List<DashboardItemActionRepositoryModel>>> GetAllWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default)
  {
    // Any exception from the queries, including cancellation through cToken, is caught below and
    // returned as an error result rather than thrown.
    try
    {
      // Bookmark actions are loaded with both view-settings chains included, because the owning
      // dashboard item Id is reached through either the button or the image settings. An action
      // matches if either chain's item Id is in filter.DashboardItemIds, so an empty Id list
      // matches nothing. AsNoTracking is enough because the rows are only read and mapped.
      var dbBookmarkActions = await db.DashboardItemBookmarkActions
        .Include(i => i.DashboardItemImageViewSettings)
        .ThenInclude(t => t.DashboardItemBaseViewSettings)
        .Include(i => i.DashboardItemButtonViewSettings)
        .ThenInclude(t => t.DashboardItemBaseViewSettings)
        .AsNoTracking()
        .Where(w => filter.DashboardItemIds.Contains(w.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId) || filter.DashboardItemIds.Contains(w.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId))
        .ToListAsync(cToken);

      // Same shape as the bookmark query, but over the navigation action set, so that navigate
      // actions can have their DashboardId mapped below.
      var dbNavigateActions = await db.DashboardItemNavigationActions
        .Include(i => i.DashboardItemImageViewSettings)
        .ThenInclude(t => t.DashboardItemBaseViewSettings)
        .Include(i => i.DashboardItemButtonViewSettings)
        .ThenInclude(t => t.DashboardItemBaseViewSettings)
        .AsNoTracking()
        .Where(w => filter.DashboardItemIds.Contains(w.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId) || filter.DashboardItemIds.Contains(w.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId))
        .ToListAsync(cToken);

      // The general action set is restricted to ExternalNavigate rows. Placing this type filter
      // between the Include calls still applies it to the whole query.
      var dbExternalActions = await db.DashboardItemAction
        .Include(i => i.DashboardItemImageViewSettings)
        .ThenInclude(t => t.DashboardItemBaseViewSettings)
        .Where(w => w.DashboardItemActionType == Models.Enums.DashboardItemActionType.ExternalNavigate)
        .Include(i => i.DashboardItemButtonViewSettings)
        .ThenInclude(t => t.DashboardItemBaseViewSettings)
        .AsNoTracking()
        .Where(w => filter.DashboardItemIds.Contains(w.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId) || filter.DashboardItemIds.Contains(w.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId))
        .ToListAsync(cToken);

      // The three result sets are concatenated in a fixed order: bookmarks, then navigations, then
      // external actions.
      var models = new List<DashboardItemActionRepositoryModel>();

      // Bookmark rows get the Bookmark type set here instead of read from the row.
      // ActionDashboardItemId prefers the button chain and falls back to the image chain. For
      // example, with button settings pointing at item 7 the result is 7, and with no button
      // settings it is the image settings' item Id.
      models.AddRange(dbBookmarkActions.Select(action => new DashboardItemActionRepositoryModel
      {
        Id = action.Id,
        DashboardItemActionType = Models.Enums.DashboardItemActionType.Bookmark,
        DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId,
        DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId,
        ActionDashboardItemId = action.DashboardItemButtonViewSettings?.DashboardItemBaseViewSettings?.DashboardItemId ?? action.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId,
        FilterBookmarkId = action.FilterBookmarkId
      }));

      // Navigation rows keep their stored action type and carry DashboardId, while
      // FilterBookmarkId is left unset.
      models.AddRange(dbNavigateActions.Select(action => new DashboardItemActionRepositoryModel
      {
        Id = action.Id,
        DashboardItemActionType = action.DashboardItemActionType,
        DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId,
        DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId,
        ActionDashboardItemId = action.DashboardItemButtonViewSettings?.DashboardItemBaseViewSettings?.DashboardItemId ?? action.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId,
        DashboardId = action.DashboardId
      }));

      // External actions carry neither FilterBookmarkId nor DashboardId, only the view-settings
      // ids and the owning item.
      models.AddRange(dbExternalActions.Select(action => new DashboardItemActionRepositoryModel
      {
        Id = action.Id,
        DashboardItemActionType = action.DashboardItemActionType,
        DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId,
        DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId,
        ActionDashboardItemId = action.DashboardItemButtonViewSettings?.DashboardItemBaseViewSettings?.DashboardItemId ?? action.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId
      }));

      // An empty merged list is reported as NotFound rather than as an empty success. This
      // happens, for example, with an empty Id filter or with items that have no actions.
      return models.Count > 0 ? OperationResult.Success(models) : OperationResult.NotFound();
    }
    catch (Exception e)
    {
      // A failure in any of the three queries discards whatever the earlier queries returned.
      return OperationResult.Error(e);
    }
  }

  /// <summary>Creates multiple action records of all supported types (bookmark, navigate-internal, navigate-external) in a single database operation.</summary>
  /// <param name="models">Collection of actions to create; the concrete type determines what is saved.</param>
  /// <param name="cToken">Cancellation token.</param>
  /// <returns>An operation result with the list of created repository models, or an error on failure.</returns>
  public async Task<OperationResult<List<DashboardItemActionRepositoryModel>>> CreateRangeAsync(IEnumerable<CreateSettingAction> models, CancellationToken cToken = default)
  {
    try
    {
      // Result entries are built from the input values before saving, so none of them carries a
      // database-generated Id.
      var result = new List<DashboardItemActionRepositoryModel>();
      foreach (var model in models)
      {
        // Dispatch is on the runtime subtype of each CreateSettingAction. A subtype not listed
        // here adds nothing to the database or to the result.
        switch (model)
        {
          // The button and image variants differ only in which view-settings foreign key is set;
          // the other key is left at its default.
          case CreateBookmarkButton bookmarkButton:
            {
              var bit = new Models.DashboardItemBookmarkAction
              {
                DashboardItemActionType = Models.Enums.DashboardItemActionType.Bookmark,
                FilterBookmarkId = bookmarkButton.FilterBookmarkId,
                DashboardItemButtonViewSettingsId = bookmarkButton.DashboardItemButtonViewSettingsId
              };
              // Add only stages the insert. Nothing reaches the database until the single
              // SaveChangesAsync after the loop.
              db.DashboardItemBookmarkActions.Add(bit);
              result.Add(new DashboardItemActionRepositoryModel { DashboardItemActionType = bit.DashboardItemActionType, FilterBookmarkId = bit.FilterBookmarkId, DashboardItemButtonViewSettingsId = bit.DashboardItemButtonViewSettingsId });
              break;
            }
          case CreateBookmarkImage bookmarkImage:
            {
              var bii = new Models.DashboardItemBookmarkAction
              {
                DashboardItemActionType = Models.Enums.DashboardItemActionType.Bookmark,
                FilterBookmarkId = bookmarkImage.FilterBookmarkId,
                DashboardItemImageViewSettingsId = bookmarkImage.DashboardItemImageViewSettingsId
              };
              db.DashboardItemBookmarkActions.Add(bii);
              result.Add(new DashboardItemActionRepositoryModel { DashboardItemActionType = bii.DashboardItemActionType, FilterBookmarkId = bii.FilterBookmarkId, DashboardItemImageViewSettingsId = bii.DashboardItemImageViewSettingsId });
              break;
            }
          case CreateNavigateButton navigateButton:
            {
              // Internal navigation goes into the navigation set together with its target
              // DashboardId.
              var nait = new Models.NavigationAction
              {
                DashboardItemActionType = Models.Enums.DashboardItemActionType.Navigate,
                DashboardItemButtonViewSettingsId = navigateButton.DashboardItemButtonViewSettingsId,
                DashboardId = navigateButton.DashboardId
              };
              db.DashboardItemNavigationActions.Add(nait);
              result.Add(new DashboardItemActionRepositoryModel { DashboardItemActionType = nait.DashboardItemActionType, DashboardItemButtonViewSettingsId = nait.DashboardItemButtonViewSettingsId, DashboardId = nait.DashboardId });
              break;
            }
          case CreateNavigateImage navigateImage:
            {
              var naii = new Models.NavigationAction
              {
                DashboardItemActionType = Models.Enums.DashboardItemActionType.Navigate,
                DashboardItemImageViewSettingsId = navigateImage.DashboardItemImageViewSettingsId,
                DashboardId = navigateImage.DashboardId
              };
              db.DashboardItemNavigationActions.Add(naii);
              result.Add(new DashboardItemActionRepositoryModel { DashboardItemActionType = naii.DashboardItemActionType, DashboardItemImageViewSettingsId = naii.DashboardItemImageViewSettingsId, DashboardId = naii.DashboardId });
              break;
            }
          case CreateNavigateExternalButton navigateExternalButton:
            {
              // External navigation is stored in the same navigation set, told apart only by the
              // ExternalNavigate type and by having no DashboardId.
              var neb = new Models.NavigationAction
              {
                DashboardItemActionType = Models.Enums.DashboardItemActionType.ExternalNavigate,
                DashboardItemButtonViewSettingsId = navigateExternalButton.DashboardItemButtonViewSettingsId
              };
              db.DashboardItemNavigationActions.Add(neb);
              // Only the action type is returned for external actions; the view-settings id is not
              // copied into the result entry.
              result.Add(new DashboardItemActionRepositoryModel { DashboardItemActionType = neb.DashboardItemActionType });
              break;
            }
          case CreateNavigateExternalImage navigateExternalImage:
            {
              var nei = new Models.NavigationAction
              {
                DashboardItemActionType = Models.Enums.DashboardItemActionType.ExternalNavigate,
                DashboardItemImageViewSettingsId = navigateExternalImage.DashboardItemImageViewSettingsId
              };
              db.DashboardItemNavigationActions.Add(nei);
              result.Add(new DashboardItemActionRepositoryModel { DashboardItemActionType = nei.DashboardItemActionType });
              break;
            }
        }
      }
      // One save commits every staged insert of the batch. An empty input still reaches this call
      // and returns an empty success list.
      await db.SaveChangesAsync(cToken);
      return OperationResult.Success(result);
    }
    catch (Exception e)
    {
      return OperationResult.Error(e);
    }
  }

  /// <summary>Updates existing action records in a single database operation. Dispatches to the correct table based on <see cref="DashboardItemActionRepositoryModel.DashboardItemActionType"/>.</summary>
  /// <param name="models">Collection of models carrying the Id and the patch values.</param>
  /// <param name="cToken">Cancellation token.</param>
  /// <returns>An operation result listing every updated record, or not-found if any record does not exist.</returns>
  public async Task<OperationResult<List<DashboardItemActionRepositoryModel>>> UpdateRangeAsync(IEnumerable<DashboardItemActionRepositoryModel> models, CancellationToken cToken = default)
  {
    try
    {
      var result = new List<DashboardItemActionRepositoryModel>();
      foreach (var model in models)
      {
        // The table to read from is chosen by the model's DashboardItemActionType. A type not
        // handled here is skipped without an error and without a result entry.
        switch (model.DashboardItemActionType)
        {
          case Models.Enums.DashboardItemActionType.Bookmark:
            {
              // The row is loaded with tracking so that the property changes below are picked up
              // by SaveChangesAsync.
              var dbItem = await db.DashboardItemBookmarkActions.FirstOrDefaultAsync(f => f.Id == model.Id, cToken);
              if (dbItem == null)
              {
                // Returning on the first missing Id skips the save at the end, so none of the
                // batch's edits are saved by this call.
                return OperationResult.NotFound();
              }
              // Both view-settings ids are overwritten with the model's values, so a caller must
              // send both ids, not only the one that changed.
              dbItem.DashboardItemButtonViewSettingsId = model.DashboardItemButtonViewSettingsId;
              dbItem.DashboardItemImageViewSettingsId = model.DashboardItemImageViewSettingsId;
              dbItem.FilterBookmarkId = model.FilterBookmarkId;
              // The returned entry is read back from the edited entity, so it shows the values
              // that will be saved.
              result.Add(new DashboardItemActionRepositoryModel { Id = dbItem.Id, DashboardItemActionType = dbItem.DashboardItemActionType, DashboardItemButtonViewSettingsId = dbItem.DashboardItemButtonViewSettingsId, DashboardItemImageViewSettingsId = dbItem.DashboardItemImageViewSettingsId, FilterBookmarkId = dbItem.FilterBookmarkId });
              break;
            }
          case Models.Enums.DashboardItemActionType.Navigate:
            {
              var dbItem = await db.DashboardItemNavigationActions.FirstOrDefaultAsync(f => f.Id == model.Id, cToken);
              if (dbItem == null)
              {
                return OperationResult.NotFound();
              }
              dbItem.DashboardItemButtonViewSettingsId = model.DashboardItemButtonViewSettingsId;
              dbItem.DashboardItemImageViewSettingsId = model.DashboardItemImageViewSettingsId;
              dbItem.DashboardId = model.DashboardId;
              result.Add(new DashboardItemActionRepositoryModel { Id = dbItem.Id, DashboardItemActionType = dbItem.DashboardItemActionType, DashboardItemButtonViewSettingsId = dbItem.DashboardItemButtonViewSettingsId, DashboardItemImageViewSettingsId = dbItem.DashboardItemImageViewSettingsId, DashboardId = dbItem.DashboardId });
              break;
            }
          case Models.Enums.DashboardItemActionType.ExternalNavigate:
            {
              // External actions are looked up in the general action set, the same set
              // GetAllWhereAsync reads them from. Only their view-settings ids are updated.
              var dbItem = await db.DashboardItemAction.FirstOrDefaultAsync(f => f.Id == model.Id, cToken);
              if (dbItem == null)
              {
                return OperationResult.NotFound();
              }
              dbItem.DashboardItemButtonViewSettingsId = model.DashboardItemButtonViewSettingsId;
              dbItem.DashboardItemImageViewSettingsId = model.DashboardItemImageViewSettingsId;
              result.Add(new DashboardItemActionRepositoryModel { Id = dbItem.Id, DashboardItemActionType = dbItem.DashboardItemActionType, DashboardItemButtonViewSettingsId = dbItem.DashboardItemButtonViewSettingsId, DashboardItemImageViewSettingsId = dbItem.DashboardItemImageViewSettingsId });
              break;
            }
        }
      }
      // All edits of the batch are committed together here, once every Id has been found.
      await db.SaveChangesAsync(cToken);
      return OperationResult.Success(result);
    }
    catch (Exception e)
    {
      return OperationResult.Error(e);
    }
  }

  /// <summary>Deletes all records in <see cref="Models.DashboardItemAction"/> that match the supplied filter in a single database operation.</summary>
  /// <param name="filter">Filter expression applied against the <see cref="Models.DashboardItemAction"/> table.</param>
  /// <param name="cToken">Cancellation token.</param>
  /// <returns>A successful or error operation result.</returns>
  public async Task<OperationResult> DeleteRangeWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default)
  {
    try
    {
      // Matching rows are loaded untracked through ApplyFilter. RemoveRange then attaches them in
      // the Deleted state, so SaveChangesAsync issues the deletes.
      var dbItems = await db.DashboardItemAction.AsNoTracking().ApplyFilter(filter).ToListAsync(cToken);
      db.DashboardItemAction.RemoveRange(dbItems);
      await db.SaveChangesAsync(cToken);
      // Success is returned even when the filter matched no rows.
      return OperationResult.Success();
    }
    catch (Exception e)
    {
      return OperationResult.Error(e);
    }
  }
}
