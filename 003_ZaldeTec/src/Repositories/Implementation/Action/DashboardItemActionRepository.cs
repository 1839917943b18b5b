/*
 * Reads, creates, updates and deletes dashboard item actions through an EF Core context and maps
 * them to flat DashboardItemActionRepositoryModel records. Reads run three separate queries
 * (bookmark, navigation and base actions of type ExternalNavigate) and concatenate the results.
 * Creates branch on the concrete CreateSettingAction subtype, and updates branch on the
 * DashboardItemActionType value. Each write method stages all its changes on the shared context
 * and persists them with one SaveChangesAsync at the end. GetAllWhereAsync and CreateRangeAsync
 * turn exceptions into OperationResult.Error, while UpdateRangeAsync and DeleteRangeWhereAsync let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Core.Operations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.Action
{
	public sealed class DashboardItemActionRepository
		: IDashboardItemActionRepository
	{
		/// <summary>
		/// Shared by all methods; the write methods rely on its change tracker holding added or
		/// modified entities until SaveChangesAsync runs.
		/// </summary>
		private readonly ZaldeTecDatabaseContext _db;
		/// <summary>
		/// Used only by GetAllWhereAsync, to open a trace scope.
		/// </summary>
		private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

		public DashboardItemActionRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
		{
			_db = db;
			_traceLogger = traceLogger;
		}

		/// <summary>
		/// An action matches when its button settings or its image settings belong to any id in
		/// filter.DashboardItemIds. The three lists are appended in a fixed order: bookmarks, then
		/// navigation actions, then external-navigate actions.
		/// </summary>
		public async Task<OperationResult<List<DashboardItemActionRepositoryModel>>> GetAllWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default)
		{
			// The using declaration disposes the scope when the method returns, including the
			// Error path.
			using var tScope = _traceLogger.DeriveTraceEventsLogScope("IDashboardItemActionRepository.GetAllWhereAsync");
			try
			{
				// Both settings chains are included down to the base view settings, so
				// ActionDashboardItemId can be resolved in memory after loading. AsNoTracking fits
				// because the entities are only projected, never saved.
				var dbBookmarkActions = await _db.DashboardItemBookmarkActions
					.AsNoTracking()
					.Include(x => x.DashboardItemImageViewSettings)
						.ThenInclude(t => t.DashboardItemBaseViewSettings)
					.Include(x => x.DashboardItemButtonViewSettings)
						.ThenInclude(t => t.DashboardItemBaseViewSettings)
					.Where(w => filter.DashboardItemIds.Contains(w.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId)
					|| filter.DashboardItemIds.Contains(w.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId))
					.ToListAsync(cToken);

				var dbNavigateActions = await _db.DashboardItemNavigationActions
					.AsNoTracking()
					.Include(x => x.DashboardItemImageViewSettings)
						.ThenInclude(t => t.DashboardItemBaseViewSettings)
					.Include(x => x.DashboardItemButtonViewSettings)
						.ThenInclude(t => t.DashboardItemBaseViewSettings)
					.Where(w => filter.DashboardItemIds.Contains(w.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId)
					|| filter.DashboardItemIds.Contains(w.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId))
					.ToListAsync(cToken);

				// This query reads the base action set and keeps only ExternalNavigate rows. A
				// Where placed between the Include calls still filters, so both Where clauses
				// apply.
				var dbOtherActions = await _db.DashboardItemAction
						.AsNoTracking()
						.Include(j => j.DashboardItemImageViewSettings)
							.ThenInclude(t => t.DashboardItemBaseViewSettings)
						.Where(w => w.DashboardItemActionType == DashboardItemActionType.ExternalNavigate)
						.Include(j => j.DashboardItemButtonViewSettings)
							.ThenInclude(t => t.DashboardItemBaseViewSettings)
						.Where(w => filter.DashboardItemIds.Contains(w.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId)
						|| filter.DashboardItemIds.Contains(w.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId))
						.ToListAsync(cToken);

				var result = new List<DashboardItemActionRepositoryModel>();
				// The type is always set to Bookmark here instead of being read from the row.
				// ActionDashboardItemId takes the button chain's item id and falls back to the
				// image chain. For example, an action with no button settings gets its item id
				// from the image settings.
				result.AddRange(dbBookmarkActions.Select(action =>
					new DashboardItemActionRepositoryModel
					{
						Id = action.Id,
						DashboardItemActionType = DashboardItemActionType.Bookmark,
						DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId,
						DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId,
						ActionDashboardItemId = action.DashboardItemButtonViewSettings?.DashboardItemBaseViewSettings?.DashboardItemId ?? action.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId,
						FilterBookmarkId = action.FilterBookmarkId
					}));

				// Unlike bookmarks, the stored type is copied, so the value is whatever
				// DashboardItemActionType the navigation row holds. DashboardId is carried over.
				result.AddRange(dbNavigateActions.Select(action =>
					new DashboardItemActionRepositoryModel
					{
						Id = action.Id,
						DashboardItemActionType = action.DashboardItemActionType,
						DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId,
						DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId,
						ActionDashboardItemId = action.DashboardItemButtonViewSettings?.DashboardItemBaseViewSettings?.DashboardItemId ?? action.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId,
						DashboardId = action.DashboardId
					}));

				// These rows have no bookmark or dashboard target, so FilterBookmarkId and
				// DashboardId are left unset.
				result.AddRange(dbOtherActions.Select(action =>
					new DashboardItemActionRepositoryModel
					{
						Id = action.Id,
						DashboardItemActionType = action.DashboardItemActionType,
						DashboardItemButtonViewSettingsId = action.DashboardItemButtonViewSettingsId,
						DashboardItemImageViewSettingsId = action.DashboardItemImageViewSettingsId,
						ActionDashboardItemId = action.DashboardItemButtonViewSettings?.DashboardItemBaseViewSettings?.DashboardItemId ?? action.DashboardItemImageViewSettings.DashboardItemBaseViewSettings.DashboardItemId,
					}));

				// An empty combined list returns NotFound, not an empty success.
				return result.Count > 0 ? OperationResult.Success(result) : OperationResult.NotFound();
			}
			catch (Exception ex)
			{
				return OperationResult.Error(ex);
			}
		}

		/// <summary>
		/// Each input is matched against six concrete types. Each type sets either the button or
		/// the image settings id, never both. An input that matches no case is skipped and adds no
		/// entry to the result.
		/// </summary>
		public async Task<OperationResult<List<DashboardItemActionRepositoryModel>>> CreateRangeAsync(IEnumerable<CreateSettingAction> models, CancellationToken cToken = default)
		{
			try
			{
				// The result models are filled before SaveChangesAsync and carry no Id.
				var result = new List<DashboardItemActionRepositoryModel>();
				foreach (var model in models)
				{
					switch (model)
					{
						// The button variant sets only DashboardItemButtonViewSettingsId, and
						// CreateBookmarkImage below sets only the image id.
						case CreateBookmarkButton cbb:
							var dbBookmarkButtonAction = new DashboardItemBookmarkAction()
							{
								DashboardItemActionType = DashboardItemActionType.Bookmark,
								FilterBookmarkId = cbb.FilterBookmarkId,
								DashboardItemButtonViewSettingsId = cbb.DashboardItemButtonViewSettingsId,
							};

							_db.DashboardItemBookmarkActions.Add(dbBookmarkButtonAction);

							result.Add(new DashboardItemActionRepositoryModel
							{
								DashboardItemActionType = dbBookmarkButtonAction.DashboardItemActionType,
								FilterBookmarkId = dbBookmarkButtonAction.FilterBookmarkId,
								DashboardItemButtonViewSettingsId = dbBookmarkButtonAction.DashboardItemButtonViewSettingsId,
							});
							break;
						case CreateBookmarkImage cbi:
							var dbBookmarkImageAction = new DashboardItemBookmarkAction()
							{
								DashboardItemActionType = DashboardItemActionType.Bookmark,
								FilterBookmarkId = cbi.FilterBookmarkId,
								DashboardItemImageViewSettingsId = cbi.DashboardItemImageViewSettingsId,
							};

							_db.DashboardItemBookmarkActions.Add(dbBookmarkImageAction);

							result.Add(new DashboardItemActionRepositoryModel
							{
								DashboardItemActionType = dbBookmarkImageAction.DashboardItemActionType,
								FilterBookmarkId = dbBookmarkImageAction.FilterBookmarkId,
								DashboardItemImageViewSettingsId = dbBookmarkImageAction.DashboardItemImageViewSettingsId,
							});
							break;
						// The navigation cases store the target DashboardId. The external cases
						// below leave it unset.
						case CreateNavigateButton cn:
							var dbNavigateButtonAction = new NavigationAction()
							{
								DashboardItemActionType = DashboardItemActionType.Navigate,
								DashboardItemButtonViewSettingsId = cn.DashboardItemButtonViewSettingsId,
								DashboardId = cn.DashboardId
							};

							_db.DashboardItemNavigationActions.Add(dbNavigateButtonAction);

							result.Add(new DashboardItemActionRepositoryModel
							{
								DashboardItemActionType = dbNavigateButtonAction.DashboardItemActionType,
								DashboardItemButtonViewSettingsId = dbNavigateButtonAction.DashboardItemButtonViewSettingsId,
								DashboardId = dbNavigateButtonAction.DashboardId,
							});
							break;
						case CreateNavigateImage cn:
							var dbNavigateImageAction = new NavigationAction()
							{
								DashboardItemActionType = DashboardItemActionType.Navigate,
								DashboardItemImageViewSettingsId = cn.DashboardItemImageViewSettingsId,
								DashboardId = cn.DashboardId
							};

							_db.DashboardItemNavigationActions.Add(dbNavigateImageAction);

							result.Add(new DashboardItemActionRepositoryModel
							{
								DashboardItemActionType = dbNavigateImageAction.DashboardItemActionType,
								DashboardItemImageViewSettingsId = dbNavigateImageAction.DashboardItemImageViewSettingsId,
								DashboardId = dbNavigateImageAction.DashboardId,
							});
							break;
						// Both external variants are stored as NavigationAction entities with type
						// ExternalNavigate. Their result entries hold only the action type.
						case CreateNavigateExternalButton cne:
							var dbNavigateExternalButtonAction = new NavigationAction()
							{
								DashboardItemActionType = DashboardItemActionType.ExternalNavigate,
								DashboardItemButtonViewSettingsId = cne.DashboardItemButtonViewSettingsId,
							};

							_db.DashboardItemNavigationActions.Add(dbNavigateExternalButtonAction);

							result.Add(new DashboardItemActionRepositoryModel
							{
								DashboardItemActionType = dbNavigateExternalButtonAction.DashboardItemActionType,
							});
							break;
						case CreateNavigateExternalImage cnei:
							var dbNavigateExternalImageAction = new NavigationAction()
							{
								DashboardItemActionType = DashboardItemActionType.ExternalNavigate,
								DashboardItemImageViewSettingsId = cnei.DashboardItemImageViewSettingsId
							};

							_db.DashboardItemNavigationActions.Add(dbNavigateExternalImageAction);

							result.Add(new DashboardItemActionRepositoryModel
							{
								DashboardItemActionType = dbNavigateExternalImageAction.DashboardItemActionType,
							});
							break;
					}
				}

				// One save writes every entity added in the loop. If it throws, the method returns
				// Error and the result list is discarded.
				await _db.SaveChangesAsync(cToken);

				return OperationResult.Success(result);
			}
			catch (Exception ex)
			{
				return OperationResult.Error(ex);

			}
		}

		/// <summary>
		/// Each model is looked up by Id in the set that matches its DashboardItemActionType. Ids
		/// that are not found are skipped silently and left out of the result, so the result can be
		/// shorter than the input. Exceptions are not caught here.
		/// </summary>
		public async Task<List<DashboardItemActionRepositoryModel>> UpdateRangeAsync(IEnumerable<DashboardItemActionRepositoryModel> models, CancellationToken cToken = default)
		{
			var result = new List<DashboardItemActionRepositoryModel>();
			foreach (var model in models)
			{
				switch (model.DashboardItemActionType)
				{
					case DashboardItemActionType.Bookmark:
						// This query is tracked (no AsNoTracking), so the property assignments
						// below are detected as changes by SaveChangesAsync.
						var dbBookmarkActions = await _db.DashboardItemBookmarkActions.FirstOrDefaultAsync(f => f.Id == model.Id, cToken);
						if (dbBookmarkActions is not null)
						{
							// Both settings ids are overwritten from the model, including with
							// null if the model holds null, together with FilterBookmarkId.
							dbBookmarkActions.DashboardItemButtonViewSettingsId = model.DashboardItemButtonViewSettingsId;
							dbBookmarkActions.DashboardItemImageViewSettingsId = model.DashboardItemImageViewSettingsId;
							dbBookmarkActions.FilterBookmarkId = model.FilterBookmarkId;

							result.Add(new DashboardItemActionRepositoryModel
							{
								Id = dbBookmarkActions.Id,
								DashboardItemActionType = dbBookmarkActions.DashboardItemActionType,
								DashboardItemButtonViewSettingsId = dbBookmarkActions.DashboardItemButtonViewSettingsId,
								DashboardItemImageViewSettingsId = dbBookmarkActions.DashboardItemImageViewSettingsId,
								FilterBookmarkId = dbBookmarkActions.FilterBookmarkId
							});
						}
						break;
					case DashboardItemActionType.Navigate:
						// The Navigate case updates both settings ids and DashboardId.
						var dbNavigationAction = await _db.DashboardItemNavigationActions.FirstOrDefaultAsync(f => f.Id == model.Id, cToken);
						if (dbNavigationAction is not null)
						{
							dbNavigationAction.DashboardItemButtonViewSettingsId = model.DashboardItemButtonViewSettingsId;
							dbNavigationAction.DashboardItemImageViewSettingsId = model.DashboardItemImageViewSettingsId;
							dbNavigationAction.DashboardId = model.DashboardId;

							result.Add(new DashboardItemActionRepositoryModel
							{
								Id = dbNavigationAction.Id,
								DashboardItemActionType = dbNavigationAction.DashboardItemActionType,
								DashboardItemButtonViewSettingsId = dbNavigationAction.DashboardItemButtonViewSettingsId,
								DashboardItemImageViewSettingsId = dbNavigationAction.DashboardItemImageViewSettingsId,
								DashboardId = dbNavigationAction.DashboardId,
							});
						}
						break;
					case DashboardItemActionType.ExternalNavigate:
						// ExternalNavigate rows are looked up in the base action set, and only
						// their two settings ids are updated.
						var dbAction = await _db.DashboardItemAction.FirstOrDefaultAsync(f => f.Id == model.Id, cToken);
						if (dbAction is not null)
						{
							dbAction.DashboardItemButtonViewSettingsId = model.DashboardItemButtonViewSettingsId;
							dbAction.DashboardItemImageViewSettingsId = model.DashboardItemImageViewSettingsId;

							result.Add(new DashboardItemActionRepositoryModel
							{
								Id = dbAction.Id,
								DashboardItemActionType = dbAction.DashboardItemActionType,
								DashboardItemButtonViewSettingsId = dbAction.DashboardItemButtonViewSettingsId,
								DashboardItemImageViewSettingsId = dbAction.DashboardItemImageViewSettingsId
							});
						}
						break;
				}
			}

			// One save persists all updates from the loop. It runs even when nothing matched, in
			// which case there are no changes to write.
			await _db.SaveChangesAsync(cToken);

			return result;
		}

		/// <summary>
		/// Deletes every base action row selected by the ApplyFilter extension for the given
		/// filter. Nothing is returned and exceptions propagate.
		/// </summary>
		public async Task DeleteRangeWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default)
		{
			// The rows are loaded untracked. RemoveRange then attaches them in the Deleted state,
			// so SaveChangesAsync issues the deletes.
			var dbActions = await _db.DashboardItemAction
				.AsNoTracking()
				.ApplyFilter(filter)
				.ToListAsync(cToken);

			_db.DashboardItemAction.RemoveRange(dbActions);

			await _db.SaveChangesAsync(cToken);
		}
	}
}
