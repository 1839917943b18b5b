/*
 * Saves, updates or removes the Top-N setting of one dashboard item so that it matches the
 * incoming value. SaveAppliedDashboardItemTopAsync loads the existing Top-N rows for the item and
 * decides on one of three actions. It creates a row when none exists, deletes when the incoming
 * value is null, and updates otherwise. Each Top-N row hangs off a system measure field, which
 * goes through the field service before the Top-N row is written. All writes run inside
 * TransactionScope blocks with async flow enabled, so a step that returns an error leaves the
 * scope uncompleted and the shared transaction rolls back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.RepositoryService
{
	public sealed class DashboardItemTopService : IDashboardItemTopService
	{
		/// <summary>
		/// Held but not used by any of the methods shown here.
		/// </summary>
		private readonly IGetExpressionService _getExpressionService;
		private readonly IDashboardItemTopNRepository _dashboardItemTopNRepository;
		private readonly IDashboardItemFieldService _dashboardItemFieldService;

		public DashboardItemTopService(
			IGetExpressionService getExpressionService
		  , IDashboardItemFieldService dashboardItemFieldService
		  , IDashboardItemTopNRepository dashboardItemTopNRepository)
		{
			_getExpressionService = getExpressionService;
			_dashboardItemFieldService = dashboardItemFieldService;
			_dashboardItemTopNRepository = dashboardItemTopNRepository;
		}

		/// <summary>
		/// Сохранение диапазонного фильтра для применённого дешборда
		/// </summary>
		/// <param name="property">Диапазонный фильтр</param>
		/// <param name="dashboardItemId">Id элемента дешборда</param>
		/// <param name="applicationId">Id приложения</param>
		/// <param name="cToken"></param>
		/// <returns>Результат выполнения операции</returns>
		public async Task<OperationResult> SaveAppliedDashboardItemTopAsync(IDataTopN property,
			int dashboardItemId,
			int applicationId,
			CancellationToken cToken = default)
		{
			// The existing Top-N rows for this item decide whether to create, update or delete.
			// Only the first row is ever used below.
			var model = await _dashboardItemTopNRepository.GetAllWhereAsync(new TopNRepositoryFilter()
			{
				DashboardItemId = new PropertyFilter<int>()
				{
					Equal = dashboardItemId
				}
			}, cToken);

			if (model.Status == StatusOperation.Error)
				return OperationResult.Error(model.Exception);
			// There is nothing stored and nothing to store, so the method returns before opening a
			// transaction.
			if (model.Status == StatusOperation.NotFound) 
				if(property == null)
					return OperationResult.Success();

			// The helper methods open their own scopes, and these join this ambient transaction.
			// If any inner scope is disposed without Complete, the whole transaction aborts, even
			// if this outer scope later completes.
			using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
			{
				if (model.Status == StatusOperation.NotFound && property != null)
				{
					var createResult = await CreateTopAsync(property, dashboardItemId, applicationId, cToken);

					if (createResult.Status == StatusOperation.Error)
						return OperationResult.Error(createResult.Exception);
				}
				else if (property == null)
				{
					// The method deletes by the field id rather than the Top-N row id, because the
					// removal goes through the field service.
					var deleteResult = await DeleteTopAsync(model.Result[0].DashboardItemFieldId, cToken);

					if (deleteResult.Status == StatusOperation.Error)
						return OperationResult.Error(deleteResult.Exception);
				}
				else
				{
					var updateResult = await UpdateTopAsync(property, dashboardItemId, applicationId, cToken);

					if (updateResult.Status == StatusOperation.Error)
						return OperationResult.Error(updateResult.Exception);
				}

				// The scope is reached only when the chosen branch succeeded; every error path
				// returns first, so disposal rolls back.
				scope.Complete();

				return OperationResult.Success();
			}
		}

		/// <summary>
		/// Получение множества сущностей по фильтру
		/// </summary>
		/// <param name="filter"> Фильтр </param>
		/// <param name="cToken"> Токен отмены </param>
		/// <returns> Результат операции </returns>
		public Task<OperationResult<List<TopNRepositoryModel>>> GetAllWhereAsync(
			TopNRepositoryFilter filter,
			CancellationToken cToken = default)
		{
			return _dashboardItemTopNRepository.GetAllWhereAsync(filter, cToken);
		}

		/// <summary>
		/// Создание фильтра ТОП
		/// </summary>
		/// <param name="property">Данные о фильтре</param>
		/// <param name="dashboardItemId">id дешборда</param>
		/// <param name="applicationId">id приложения</param>
		/// <param name="cToken"></param>
		/// <returns>Результат выполнения операции</returns>
		private async Task<OperationResult> CreateTopAsync(IDataTopN property,
			int dashboardItemId,
			int applicationId,
			CancellationToken cToken = default)
		{
			// This scope joins the caller's ambient transaction. An early error return skips
			// Complete, which rolls back the field created a few lines below.
			using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
			{
				var field = await MapToRepositoryFieldAsync(property, dashboardItemId);
				
				var top = new TopNRepositoryModel
				{
					Count = property.Count,
					MergeOther = property.MergeOther,
					OtherAlias = property.OtherAlias,
					SortType = property.SortType
				};

				// The field must exist before the Top-N row, because the row stores the field's
				// generated Id as its link.
				var createFieldResult = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(
					new DashboardItemFieldService.DashboardItemSingleFieldServiceModel(field, applicationId),
					cToken);
				
				
				if(createFieldResult.Status == StatusOperation.Error)
					return OperationResult.Error(createFieldResult.Exception);
				
				// The Top-N row has no link to the item itself; it reaches the item only through
				// this field id.
				top.DashboardItemFieldId = createFieldResult.Result.Id;
				
				var createResult = await _dashboardItemTopNRepository.CreateAsync(top, cToken);
				
				if(createResult.Status == StatusOperation.Error)
					return OperationResult.Error(createResult.Exception);;

				scope.Complete();
				return OperationResult.Success();
			}
		}

		/// <summary>
		/// Обновление фильтра ТОП
		/// </summary>
		/// <param name="property">Данные о фильтре</param>
		/// <param name="dashboardItemId">id дешборда</param>
		/// <param name="applicationId">id приложения</param>
		/// <param name="cToken"></param>
		/// <returns>Результат выполнения операции</returns>
		private async Task<OperationResult> UpdateTopAsync(IDataTopN property,
			int dashboardItemId,
			int applicationId,
			CancellationToken cToken = default)
		{
			using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
			{
				// The updated field is rebuilt from the incoming property in the same way as on
				// create, so the stored field is replaced by the new mapping.
				var field = await MapToRepositoryFieldAsync(property,
					dashboardItemId);
				
				var top = new TopNRepositoryModel
				{
					Count = property.Count,
					MergeOther = property.MergeOther,
					OtherAlias = property.OtherAlias,
					SortType = property.SortType
				};



				var updateFieldResult = await _dashboardItemFieldService.UpdateItemFieldAsync(
					new DashboardItemFieldService.DashboardItemSingleFieldServiceModel(field, applicationId),
					cToken);
				
				if (updateFieldResult.Status == StatusOperation.Error)
					return OperationResult.Error(updateFieldResult.Exception);
				
				// The Id returned by the field update is used to find which Top-N row belongs to
				// this field.
				top.DashboardItemFieldId = updateFieldResult.Result.Id;

				// The row is looked up by field id to get its primary key for UpdateAsync. The new
				// model carries no Id of its own, only the field link.
				var modelsResult = await _dashboardItemTopNRepository.GetAllWhereAsync(new TopNRepositoryFilter()
				{
					DashboardItemFieldId = new PropertyFilter<int>()
					{
						Equal = top.DashboardItemFieldId
					}
				}, cToken);

				if (modelsResult.Status == StatusOperation.Error)
					return OperationResult.Error(modelsResult.Exception);

				// Only the first matching row is updated. The result holds all of the new Count,
				// MergeOther, OtherAlias, SortType and field link.
				var updateResult = await _dashboardItemTopNRepository.UpdateAsync(modelsResult.Result[0].Id, top, cToken);
				
				if(updateResult.Status == StatusOperation.Error)
					return OperationResult.Error(updateResult.Exception);

				scope.Complete();
				return OperationResult.Success();
			}
		}

		/// <summary>
		/// Удаление фильтра ТОП
		/// </summary>
		/// <param name="dashboardItemFieldId">id поля элемента дешборда</param>
		/// <param name="cToken"></param>
		/// <returns>Результат выполнения операции</returns>
		private Task<OperationResult> DeleteTopAsync(int dashboardItemFieldId,
			CancellationToken cToken = default)
		{
			// The field service removes the field by id; this method makes no direct Top-N
			// repository call.
			return _dashboardItemFieldService.DeleteFieldAsync(dashboardItemFieldId, cToken);

		}
		
		/// <summary>
		/// Runs synchronously and wraps the result in a completed task, so awaiting it adds no real
		/// asynchronous work.
		/// </summary>
		private Task<IMeasureRepositoryModel> MapToRepositoryFieldAsync(IDataTopN topN,
			int dashboardItemId)
		{
			// The mapping handles only the formula-measure form of the Top-N data, reached through
			// an as-cast.
			IMeasureRepositoryModel field = (topN as DataTopNMeasureFormula).MapToIFieldRepositoryModel();

			FillSystemFields(field, dashboardItemId);
			
			return Task.FromResult(field);
		}
		
		private void FillSystemFields(IMeasureRepositoryModel field,
			int dashboardItemId)
		{
			// These system values are stamped after mapping, so they override whatever the mapper
			// set. They mark the field as an internal helper of the item, with MeasureType set to
			// Unknown.
			field.DashboardItemId = dashboardItemId;
			field.IsSystem = true;
			field.MeasureType = Core.Enums.DataConfigs.MeasureType.Unknown;
		}
	}
}
