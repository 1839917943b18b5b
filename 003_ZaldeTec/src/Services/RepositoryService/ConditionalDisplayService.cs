/*
 * Stores, reads and copies the link between a dashboard item and one of its own fields, which is
 * used as the source of a conditional display. On the way in, the view model's source key has its
 * prefix removed by ConditionalService and is matched to a field of the same item through the
 * field service to get a field id. On the way out, the stored key is passed back through
 * GetFlatDataKeyWithPrefix. Saving looks up the existing row first, then creates or updates it
 * inside a TransactionScope whose ambient transaction flows across awaits. Duplication walks a map
 * from original item ids to new items and rebuilds each display against the new item's field that
 * has the same key.
 */
using System.Transactions;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.RepositoryService
{
	public sealed class ConditionalDisplayService : IConditionalDisplayService
	{
		/// <summary>
		/// Display rows are queried by dashboard item id through GetAllWhereAsync filters; the
		/// first row returned is treated as the item's display.
		/// </summary>
		private readonly IConditionalDisplayRepository _conditionalDisplayRepository;
		/// <summary>
		/// Turns an unprefixed flat data key and an item id into matching field models.
		/// </summary>
		private readonly IDashboardItemFieldService _dashboardItemFieldService;


		public ConditionalDisplayService(IConditionalDisplayRepository conditionalDisplayRepository, IDashboardItemFieldService dashboardItemFieldService)
		{
			_conditionalDisplayRepository = conditionalDisplayRepository;
			_dashboardItemFieldService = dashboardItemFieldService;
		}


		/// <summary>
		/// Save of the dashboard item conditional display.
		/// </summary>
		/// <param name="conditionalDisplayViewModel">The conditional display view model.</param>
		/// <param name="dashboardItemId">Id of the dashboard item.</param>
		/// <param name="cToken">Cancellation token.</param>
		/// <returns>Operation result.</returns>
		public async Task<OperationResult> SaveAppliedDashboardItemConditionalDisplayAsync(ConditionalDisplayViewModel? conditionalDisplayViewModel, int dashboardItemId, CancellationToken cToken = default)
		{
			// The lookup comes before any mapping because its status picks the branch: NotFound
			// leads to create, and Success supplies the existing row at index 0 for update.
			OperationResult<List<DashboardItemConditionalDisplayRepositoryModel>> operationGetExistConditionalDisplay = await _conditionalDisplayRepository
				.GetAllWhereAsync(new ConditionalDisplayRepositoryFilter
				{
					DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
				}, cToken);

			// No conditional display exist and the user provide no new one
			if (
				operationGetExistConditionalDisplay.Status == StatusOperation.NotFound
				&& conditionalDisplayViewModel?.Source == null
			)
			{
				// Nothing is stored and no source was given, so this returns without any
				// repository call.
				return OperationResult.Success();
			}

			// Yields null for a null view model, a null Source, or a key that matches no field of
			// this item.
			DashboardItemConditionalDisplayRepositoryModel? conditionalDisplayRepositoryModel = await MapToRepositoryModelAsync(conditionalDisplayViewModel, dashboardItemId, cToken);
			if (conditionalDisplayRepositoryModel == null)
			{
				// Returning here happens before the scope exists, so no write has started.
				return OperationResult.NotFound();
			}

			using TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

			// Create
			if (operationGetExistConditionalDisplay.Status == StatusOperation.NotFound)
			{
				OperationResult<DashboardItemConditionalDisplayRepositoryModel> result = await _conditionalDisplayRepository.CreateAsync(conditionalDisplayRepositoryModel, cToken);
				if (result.Status == StatusOperation.Exception)
				{
					// Leaving without Complete lets the scope roll back when it is disposed at
					// method exit.
					return OperationResult.Error(result.Exception);
				}

				scope.Complete();

				return OperationResult.Success();
			}

			// Update
			DashboardItemConditionalDisplayRepositoryModel conditionalDisplayRepositoryModelExist = operationGetExistConditionalDisplay.Result[0];

			// Delete
			if (operationGetExistConditionalDisplay.Status == StatusOperation.Success && conditionalDisplayViewModel == null)
			{
				OperationResult operationResultDelete = await _conditionalDisplayRepository.DeleteByIdAsync(conditionalDisplayRepositoryModelExist.Id, cToken);
				if (operationResultDelete.Status == StatusOperation.Exception)
				{
					return OperationResult.Error(operationResultDelete.Exception);
				}

				scope.Complete();

				return OperationResult.Success();
			}

			// Only the item id and the resolved field id are sent; the row id travels separately.
			// Example: existing row 7 for item 12 pointing at field 3, new source resolving to
			// field 5, gives UpdateAsync(7, {DashboardItemId 12, SourceFieldId 5}).
			var conditionalDisplay = new DashboardItemConditionalDisplayRepositoryModel
			{
				DashboardItemId = dashboardItemId,
				SourceFieldId = conditionalDisplayRepositoryModel.SourceFieldId,
			};

			// Any status other than Exception is treated as a successful update.
			OperationResult<DashboardItemConditionalDisplayRepositoryModel> operationResultUpdate = await _conditionalDisplayRepository.UpdateAsync(conditionalDisplayRepositoryModelExist.Id, conditionalDisplay, cToken);
			if (operationResultUpdate.Status == StatusOperation.Exception)
			{
				return OperationResult.Error(operationResultUpdate.Exception);
			}

			scope.Complete();

			return OperationResult.Success();
		}


		/// <summary>
		/// Get the conditional display of a dashboard item.
		/// </summary>
		/// <param name="itemId">The id of object to get.</param>
		/// <param name="cToken">Cancellation token.</param>
		/// <returns>Result of the operation with or without he display.</returns>
		public async Task<OperationResult<ConditionalDisplayViewModel>> GetByDashboardItemIdAsync(int itemId, CancellationToken cToken = default)
		{
			OperationResult<List<DashboardItemConditionalDisplayRepositoryModel>> operationResult = await _conditionalDisplayRepository
				.GetAllWhereAsync(new ConditionalDisplayRepositoryFilter
				{
					DashboardItemId = new PropertyFilter<int> { Equal = itemId }
				}, cToken);

			// Exception forwards the error, and NotFound yields an empty view model whose Source
			// is null, so an item without a display is not reported as an error.
			switch (operationResult.Status)
			{
				case StatusOperation.Exception:
					return OperationResult.Error(operationResult.Exception);
				case StatusOperation.NotFound:
					return new ConditionalDisplayViewModel();
			}

			// The first matching row is taken as the item's display.
			DashboardItemConditionalDisplayRepositoryModel conditionalDisplayRepositoryModel = operationResult.Result[0];

			// The view model's Source comes from passing the stored key through
			// GetFlatDataKeyWithPrefix.
			return new OperationResult<ConditionalDisplayViewModel>(new ConditionalDisplayViewModel
			{
				Source = ConditionalService.GetFlatDataKeyWithPrefix(conditionalDisplayRepositoryModel.SourceFieldFlatDataKey),
			});
		}


		/// <summary>
		/// Duplicate dashboard item conditional display.
		/// </summary>
		/// <param name="originalToNewDashboardItemMapping">The mapping of original dashboard items to duplicated ones.</param>
		/// <param name="cToken">The cancellation token.</param>
		public async Task<ICollection<ConditionalDisplayViewModel>> DuplicateDisplaysAsync(IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping, CancellationToken cToken = default)
		{
			// A null map throws, and an empty map returns an empty array without querying.
			ArgumentNullException.ThrowIfNull(originalToNewDashboardItemMapping);
			if (originalToNewDashboardItemMapping.Count == 0)
			{
				return Array.Empty<ConditionalDisplayViewModel>();
			}

			var duplicatedDisplays = new List<ConditionalDisplayViewModel>();
			// Items are processed one at a time, with one query and at most one create each,
			// outside any scope created in this method.
			foreach (KeyValuePair<int, DashboardItem> item in originalToNewDashboardItemMapping)
			{
				OperationResult<List<DashboardItemConditionalDisplayRepositoryModel>> operationResult = await _conditionalDisplayRepository
					.GetAllWhereAsync(new ConditionalDisplayRepositoryFilter
					{
						DashboardItemId = new PropertyFilter<int> { Equal = item.Key }
					}, cToken);

				switch (operationResult.Status)
				{
					case StatusOperation.Success:
						// A Success status is taken to carry at least one row, and the first one
						// is copied.
						DashboardItemConditionalDisplayRepositoryModel conditionalDisplayRepositoryModel = operationResult.Result.FirstOrDefault()!;
						// The copy is matched against the new item's fields by the same key; a
						// null result means the new item has no such field, and that item is
						// skipped without error.
						DashboardItemConditionalDisplayRepositoryModel? newConditionalDisplayRepositoryModel = await CreateConditionalDisplayCopyAsync(conditionalDisplayRepositoryModel, item.Value.Id, cToken);
						if (newConditionalDisplayRepositoryModel != null)
						{
							OperationResult<DashboardItemConditionalDisplayRepositoryModel> createResult = await _conditionalDisplayRepository.CreateAsync(newConditionalDisplayRepositoryModel, cToken);
							if (createResult.Status != StatusOperation.Success)
							{
								// Any non-success create throws the repository's exception and
								// stops the remaining items.
								throw createResult.Exception;
							}

							duplicatedDisplays.Add(new ConditionalDisplayViewModel
							{
								Source = ConditionalService.GetFlatDataKeyWithPrefix(createResult.Result!.SourceFieldFlatDataKey),
							});
						}

						break;
					// Statuses other than Success and NotFound rethrow only when a first row
					// exists; otherwise the item is skipped.
					case not StatusOperation.NotFound when operationResult.Result.FirstOrDefault() is not null:
						throw operationResult.Exception;
				}
			}

			// Holds one entry per display actually created, in the map's enumeration order.
			return duplicatedDisplays;
		}


		/// <summary>
		/// Create a conditional display copy for a dashboard item.
		/// </summary>
		/// <param name="conditionalDisplayRepositoryModel">Conditional display repository model.</param>
		/// <param name="dashboardItemId">The dashboard item id.</param>
		/// <param name="cToken">The cancellation token.</param>
		private async Task<DashboardItemConditionalDisplayRepositoryModel?> CreateConditionalDisplayCopyAsync(
			DashboardItemConditionalDisplayRepositoryModel conditionalDisplayRepositoryModel,
			int dashboardItemId,
			CancellationToken cToken = default
		)
		{
			// The prefix is removed because the field filter matches on the unprefixed key.
			string flatDataKeyWithoutPrefix = ConditionalService.GetFlatDataKeyWithoutPrefix(conditionalDisplayRepositoryModel.SourceFieldFlatDataKey);

			var filter = new DashboardItemFieldRepositoryFilter
			{
				FlatDataKey = new StringFilter { Equal = flatDataKeyWithoutPrefix },
				DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
			};

			IEnumerable<IFieldRepositoryModel> fields = await _dashboardItemFieldService.GetAllWhereAsync(filter, cToken);
			// The first matching field is used, and any further matches are ignored.
			if (fields.FirstOrDefault() is not { } fieldRepositoryModel)
			{
				return null;
			}

			return new DashboardItemConditionalDisplayRepositoryModel
			{
				SourceFieldId = fieldRepositoryModel.Id,
				DashboardItemId = dashboardItemId,
			};
		}


		private async Task<DashboardItemConditionalDisplayRepositoryModel?> MapToRepositoryModelAsync(
			ConditionalDisplayViewModel? conditionalDisplayViewModel,
			int dashboardItemId,
			CancellationToken cToken = default
		)
		{
			// Only a non-null view model with a non-null Source continues.
			if (conditionalDisplayViewModel is not { Source: { } source })
			{
				return null;
			}

			string flatDataKeyWithoutPrefix = ConditionalService.GetFlatDataKeyWithoutPrefix(source);

			var filter = new DashboardItemFieldRepositoryFilter
			{
				FlatDataKey = new StringFilter { Equal = flatDataKeyWithoutPrefix },
				DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
			};

			IEnumerable<IFieldRepositoryModel> fields = await _dashboardItemFieldService.GetAllWhereAsync(filter, cToken);
			// No field of this item has the key, so the caller receives null and reports NotFound.
			if (!fields.Any())
			{
				return null;
			}

			return new DashboardItemConditionalDisplayRepositoryModel
			{
				SourceFieldId = fields.First().Id,
				DashboardItemId = dashboardItemId,
			};
		}
	}
}
