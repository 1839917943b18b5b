using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire.States;
using Hangfire;
using Hangfire.Common;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Hangfire.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.AppModel;
using ZaldeTec.AuditHandle.Base;
using ZaldeTec.DataHandlers;
using ZaldeTec.Core.Exceptions.Abstractions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Services.Logger;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Multitenancy;
using ZaldeTec.Database.Models.Filtering;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Etl;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Database.Models.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.QueryBuilders.Abstractions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Security.Helpers;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.JobSchedule;
using ZaldeTec.Database.Models.Admin;
using ZaldeTec.Database.Models.Etl.NewTransformationModels;
using ZaldeTec.Database.Models.Filtering.Filters;
using ZaldeTec.Database.Models.Identities.Roles;
using ZaldeTec.Database.Resources;
using ZaldeTec.Formulas;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Services.Abstractions;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Tools;
using ZaldeTec.Services.Tools.DataExport;
using ZaldeTec.SerializationTypes.Requests.Common;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SpreadSheetService;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource.Ms;
using ZaldeTec.ViewModels.Filter;
using ZaldeTec.ViewModels.ETL.ModelTransformations;
using ZaldeTec.Services.Abstractions.DataSource;
using ZaldeTec.AppModel.Dependencies.Interface;
using ZaldeTec.AppModel.Dto.TargetDataSet;
using ZaldeTec.Configs.Config;
using ZaldeTec.DataHandlers.Postgre;
using ZaldeTec.Exceptions.Concrete.Application;
using ZaldeTec.DTOs.WordResolutionsDTOs;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Exceptions.Concrete.Models;
using ZaldeTec.Exceptions.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.AuditHandle.Dto;
using ZaldeTec.Database.Enums.Etl;
using ZaldeTec.Database.Models.Formulas;
using ZaldeTec.Database.Resources.AuditResources;
using ZaldeTec.DataSetHandlers.Dto;
using ZaldeTec.DTOs.ReplaceByDatasetDTOs;
using ZaldeTec.Exceptions.Concrete.ReplaceByDataSet;
using ZaldeTec.Exceptions.Extensions.ReplaceDatasetExceptionExtensions;
using ZaldeTec.Exceptions.Helper;
using ZaldeTec.Exceptions.Models.ExceptionModels;
using ZaldeTec.Security.Jwt;
using ZaldeTec.Services.Interfaces.ReplaceByDataset;
using ZaldeTec.Services.Tools.ReplaceByDataset;

namespace ZaldeTec.Services
{
	public sealed partial class DataSetsService : IDataSetsService
	{
		#region Создание DataSet

		/// <summary>
		/// Orders the duplicated data sets depth-first so that each one comes after every
		/// duplicated data set its transformations target. For example, if A targets B and B
		/// targets C, the result is C, B, A whatever order the map yields them in. Targets that are
		/// not among the duplicated values are not followed.
		/// </summary>
		private static IEnumerable<DataSet> GetDataSetsInTransferOrder(IReadOnlyDictionary<int, DataSet> originalToDuplicatedDataSets)
		{
			// Keyed by the duplicate's own Id. ToDictionary throws ArgumentException if two
			// entries of the map share one duplicated Id.
			var duplicatedDataSetsById = originalToDuplicatedDataSets.Values.ToDictionary(dataSet => dataSet.Id);
			var ordered = new List<DataSet>();
			var visiting = new HashSet<int>();
			var visited = new HashSet<int>();

			void AddDataSetAfterDependencies(DataSet dataSet)
			{
				// Returns early for a data set already emitted, and for one still on the current
				// path. A cycle is therefore cut where it closes, and every data set is still
				// emitted exactly once.
				if (visited.Contains(dataSet.Id) || !visiting.Add(dataSet.Id))
				{
					return;
				}

				// A null transformation collection counts as having no dependencies.
				foreach (var transformation in dataSet.DataSetTransformations ?? new List<DataSetTransformation>())
				{
					// No edge is followed when the typed transformation or its target id is null.
					var targetDataSetId = transformation.TransformationTyped?.TargetDataSetId;
					if (targetDataSetId.HasValue && duplicatedDataSetsById.TryGetValue(targetDataSetId.Value, out var targetDataSet))
					{
						AddDataSetAfterDependencies(targetDataSet);
					}
				}

				// Post-order: a data set is appended only after all its reachable targets have
				// been appended.
				visiting.Remove(dataSet.Id);
				visited.Add(dataSet.Id);
				ordered.Add(dataSet);
			}

			// For data sets with no path between them, the result keeps the enumeration order of
			// the map.
			foreach (var dataSet in originalToDuplicatedDataSets.Values)
			{
				AddDataSetAfterDependencies(dataSet);
			}

			return ordered;
		}

		/// <summary>
		/// Подгружает свойства для датасета
		/// </summary>
		private async Task LoadPropertiesAsync(DataSet dataSet, CancellationToken cToken = default)
		{
			// Подгружает его поля
			await _db.Entry(dataSet).Collection(x => x.Fields).LoadAsync(cToken);


			// Подгружает его параметры
			await _db.Entry(dataSet).Collection(x => x.Parameters).LoadAsync(cToken);


			// Подгружает его трансформации
			await _db.Entry(dataSet).Collection(x => x.DataSetTransformations).LoadAsync(cToken);

		}

		/// <summary>
		/// Проверяет является ли создание датасета объединением или null если нулевой вход
		/// </summary>
		/// <param name="dataSetInput">Модель входной модели для добавления датасета</param>
		/// <returns>Результат создания</returns>
		private Task<DatasetCreationRestriction?> GetCreationRestrictionOrDefaultAsync(
			DataSetViewModel dataSetInput, CancellationToken cToken = default)
		{
			// Throws before any repository access.
			ArgumentNullException.ThrowIfNull(dataSetInput);

			// Any parent data set id forces OnlyDwh without looking up the data source.
			if (dataSetInput.ParentDatasetId.HasValue)
			{
				// Датасет расширения может быть только DWH
				return Task.FromResult<DatasetCreationRestriction?>(DatasetCreationRestriction.OnlyDwh);
			}

			// Выполняет запрос для получения источника данных по его id
			return _dataSourceRepository.GetRestrictionByIdAsync(dataSetInput.DataSourceId, cToken);
		}

		/// <summary>
		/// Метод добавляет датасет с помошью хелдеров
		/// </summary>
		/// <param name="dataSetInput">Входная модель для добавления датасета</param>
		/// <param name="user">Пользователь, отправивший запрос</param>
		/// <param name="cancellationToken">Токен для отмены операции</param>
		/// <returns>Операционный результат результат создания датасета</returns>
		public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(DataSetViewModel dataSetInput,
			ClaimsPrincipal user, CancellationToken cToken = default)
		{
			// Assumes an authenticated user with an id claim. The value is not checked.
			var userId = user.GetUserId()!;

			// Событие аудита добавления нового датасета
			var addDsOperationId = Guid.NewGuid();

			// The start event is logged before any validation. Every attempt, including rejected
			// ones, therefore leaves a start record that shares addDsOperationId with its result
			// event.
			var addDsEvent = AuditEventFactory.ForAddDataSet(addDsOperationId);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, addDsEvent, "UI", cToken);

			// Проверяет является ли создание датасета объединением
			var restriction = await GetCreationRestrictionOrDefaultAsync(dataSetInput, cToken);

			// Если создаваемый датасет представлен объединением
			if (restriction == DatasetCreationRestriction.OnlyDwh)
			{
				// Создает инпут объединения
				var result = dataSetInput.To().DataSet;

				// In the union branch only the DataSet part of the input is used. Parameters,
				// fields, filters and transformations are not stored, and no history item is
				// created.
				var unionResult = CreateDataSetResult(result);

				// Проверяет результат создания объединения на ошибку
				if (unionResult.OperationError != OperationError.Ok)
				{
					var resultMessage = AuditMessagesTemplates.OperationHasBeenInterrupted(
					unionResult.OperationError!.ToString()!, null);

					// Событие аудита создания датасета об ошибке
					var createDataSetResultFailEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, false,
						resultMessage, unionResult.OperationError);

					// Выполняет применение события к аудиту
					await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultFailEvent, "UI", cToken);


					// Any error from the creation helper is reported to the caller as 500. The
					// original error appears only in the audit.
					return OperationResult.InternalServerError<CreateDataSetResponse>();
				}


				var unionResponse = GetCreateResult(unionResult);


				//Событие аудита создания датасета
				var unionDataSetResult = string.Format(DatasetResources.DatasetSuccessfullyAdded, dataSetInput.Name);

				var unionResultMessageSuccess = AuditMessagesTemplates.OperationSuccess(unionDataSetResult);


				// Событие аудита создания датасета об успехе
				var createUnionDataSetResultEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, true,
					unionResultMessageSuccess, null, null);

				// Выполняет применение события к аудиту
				await _auditLogger.ApplyEventToAuditAsync(userId, createUnionDataSetResultEvent, "UI", cToken);


				return OperationResult.Success(unionResponse);
			}

			// Проверяет входную модель простого датасета
			var valid = dataSetInput.FieldsDescriptions!
				.Select(FormulaGlobalFunctions.GetFormulaFieldProperties)
				.All(x => x.TableAlias != null);

			// Если результат проверки отрицательный
			if (!valid)
			{
				// Reached when at least one field formula has no table alias. An empty
				// FieldsDescriptions list passes, because All is true for an empty sequence.
				const string message = "Один или несколько столбцов имеют некорректную формулу";

				var resultMessageFail = AuditMessagesTemplates.OperationHasBeenInterrupted(
					OperationError.BadRequest.ToString(), message);

				// Событие аудита создания датасета об ошибке
				var createDataSetResultFailEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, false,
					resultMessageFail, OperationError.BadRequest);

				// Выполняет помещение события в аудит
				await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultFailEvent, "UI", cToken);


				// The only failure here that returns 400 with a message to the caller.
				return OperationResult.BadRequest<CreateDataSetResponse>(message);
			}

			// Получает данные формы датасета из входной модели
			var (dataSet, dataSetParameters, dataSetFields, dataSetFilters, dataSetTransformations) = dataSetInput.To();

			// Создает результат добавления датасета
			var operationResult = CreateDataSetResult(dataSet);

			// Проверяет результат создания датасета на ошибку
			if (operationResult.OperationError != OperationError.Ok)
			{
				var resultMessageFail = AuditMessagesTemplates.OperationHasBeenInterrupted(
					operationResult.OperationError!.ToString()!, null);

				// Событие аудита создания датасета об ошибке
				var createDataSetResultFailEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, false,
					resultMessageFail, operationResult.OperationError);

				// Выполняет применение события к аудиту
				await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultFailEvent, "UI", cToken);

				return OperationResult.InternalServerError<CreateDataSetResponse>();
			}


			// Создает результат добавления фильтров, параметров и формул ответа
			var operationDefaultData = CreateDataSetDefaultDataResult(operationResult.Body!.Value, dataSetParameters,
				dataSetFields, dataSetFilters);

			// Проверяет результат создания фильтров, параметров и формул ответа на ошибку
			if (operationDefaultData.OperationError != OperationError.Ok)
			{
				var resultMessage = AuditMessagesTemplates.OperationHasBeenInterrupted(
					operationDefaultData.OperationError!.ToString()!, null);


				// Событие аудита создания датасета об ошибке
				var createDataSetResultFailEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, false,
					resultMessage, operationDefaultData.OperationError);

				// Выполняет помещение события в аудит
				await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultFailEvent, "UI", cToken);

				return OperationResult.InternalServerError<CreateDataSetResponse>();
			}

			// The response is built before the transformations are created. The same response is
			// returned at the end, so the transformation step does not change it.
			var resultResponse = GetCreateResult(operationDefaultData);

			//Событие аудита создания датасета
			var dataSetResult = string.Format(DatasetResources.DatasetSuccessfullyAdded, dataSetInput.Name);

			// Success is already logged here. A later transformation failure adds a second,
			// failing result event under the same operation id.
			var resultMessageSuccess = AuditMessagesTemplates.OperationSuccess(dataSetResult);

			// Событие аудита создания датасета об успехе
			var createDataSetResultEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, true,
				resultMessageSuccess, null, null);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultEvent, "UI", cToken);

			// Создает результат добавления трансформаций
			var operationDataSetTransformations = await CreateDataSetTransformationResultAsync(
				operationDefaultData.Body!.Value, dataSetTransformations, cToken);

			// Проверяет результат создания трансформаций на ошибку
			if (operationDataSetTransformations.OperationError != OperationError.Ok)
			{
				var resultMessage = AuditMessagesTemplates.OperationHasBeenInterrupted(
					operationDataSetTransformations.OperationError!.ToString()!,
					operationDataSetTransformations.Message);


				// Событие аудита создания датасета об ошибке
				var createDataSetResultError = AuditEventFactory.ForAddDataSetResult(addDsOperationId, false,
					resultMessage, operationDataSetTransformations.OperationError);

				// Выполняет помещение события в аудит
				await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultError, "UI", cToken);

				_logger.LogWarning($"[TrA] при создании датасета id: {dataSet.Id} operation result message: {operationDataSetTransformations.Message}");
				Console.WriteLine($"[TrA] при создании датасета id: {dataSet.Id} operation result message: {operationDataSetTransformations.Message}");

				return OperationResult.InternalServerError<CreateDataSetResponse>(operationDataSetTransformations.Message);
			}

			// The same id goes into the history item and into the transformation audit event,
			// which links the two.
			var etlLongOperationId = Guid.NewGuid();

			if (operationResult.Body.Value != null)
			{
				var createdDataSet = await _db.DataSets.FirstOrDefaultAsync(ds => ds.Id == operationResult.Body.Value,
					cancellationToken: cToken);
				// A history item is created only when none exists yet, so an existing one is never
				// replaced.
				if (createdDataSet != null && createdDataSet.TransferLongOperationHistoryItemId == null)
				{
					var timelineRule = LongOperationsImpactReadinessTimelineRuleFactory.ForDataSetCreation();
					var longOperationHistoryItem = LongOperationsHistoryItemFactory.ForTransformationsDataPreparation(
						null, createdDataSet.Id, etlLongOperationId, timelineRule);
					_db.LongOperationsHistoryItems.Add(longOperationHistoryItem);

					// Setting the navigation lets one save write both the history item and the
					// data set's reference to it.
					createdDataSet.TransferLongOperationHistoryItem = longOperationHistoryItem;
					await _db.SaveChangesAsync(cancellationToken: cToken);
				}
			}

			// Выполняет начало отслеживания датасета для возможности сравнения
			_db.DataSets.Attach(dataSet);

			// Событие аудита добавления трансформаций датасета
			var addDsTransformationsEvent = AuditEventFactory.ForAddDataSetTransformation(addDsOperationId,
				dataSet.Id, dataSetTransformations.Count, dataSet.Name, dataSet.GroupIdentity, etlLongOperationId);

			// Выполняет помещение события в аудит
			await _auditLogger.ApplyEventToAuditAsync(userId, addDsTransformationsEvent, "UI", cToken);

			//Событие аудита создания датасета
			var resultMessageSuccessFinal = AuditMessagesTemplates.OperationSuccess(dataSetResult, dataSet.Name);

			// Событие аудита создания датасета об успехе
			var createDataSetResultFinalEvent = AuditEventFactory.ForAddDataSetResult(addDsOperationId, true,
				resultMessageSuccessFinal, null, null);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, createDataSetResultFinalEvent, "UI", cToken);

			return OperationResult.Success(resultResponse);
		}

		/// <summary>
		/// Метод создания нового узла датасета
		/// </summary>
		/// <param name="userId">Идентификатор пользователя</param>
		/// <param name="ownerId">
		/// Идентификатор пользователя-владельца источника данных, из которого создаётся узел датасета
		/// </param>
		/// <param name="dataSetInput">Создаваемый узел датасета</param>
		/// <param name="cancellationToken">Токен для отмены операции</param>
		/// <returns>Созданный узел датасета</returns>
		/// <exception cref="ObjectNotFoundException">
		/// Если при создании узла датасета передаётся несуществующий идентификатор группы узлов датасетов
		/// </exception>
		/// <exception cref="NoDeclaredFieldsException">Если у создаваемого узла датасета не объявлены поля</exception>
		/// <exception cref="EtlTransferFailedException">Если при вставке данных в создаваемый узел датасета произошла ошибка</exception>
		public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetByAdminAsync(
			string userId, string ownerId, CreateDataSetByAdminRequest dataSetInput, CancellationToken cancellationToken)
		{
			var (dataSet, dataSetParameters, dataSetFields, dataSetFilters, dataSetTransformations) = dataSetInput.To();

			foreach (var dataSetField in dataSetFields)
			{
				// Null FieldDTOs are replaced with empty collections, so later code does not meet
				// null.
				dataSetField.FieldDTOs ??= [];
			}

			dataSet.SetIsFieldListsAllowedFromExecutedTransformations = false;

			var operationResult =
				await CreateDataSetInnerAsync(userId, ownerId, dataSet, dataSetParameters!,
					dataSetFields, dataSetTransformations, dataSetInput.EtlTransferStart,
					dataSetInput.ForceEtlTransferStart, cancellationToken);

			return operationResult;
		}

		/// <summary>
		/// Метод создания нового узла датасета внутри
		/// </summary>
		/// <param name="userId">Идентификатор пользователя</param>
		/// <param name="ownerId">
		/// Идентификатор пользователя-владельца источника данных, из которого создаётся узел датасета
		/// </param>
		/// <param name="dataSet">Создаваемый узел датасета</param>
		/// <param name="dataSetParams">ДТО для создания параметров</param>
		/// <param name="dataSetFields">ДТО для создания полей</param>
		/// <param name="transformations">ДТО для создания трансформаций</param>
		/// <param name="etlTransferStart">
		/// Флаг необходимости ETL трансформации линии:<br />
		/// true: если необходимо выполнить трансфер;<br />
		/// false: если трансфер выполнять не требуется.
		/// </param>
		/// <param name="forceTransferStart">
		/// Флаг необходимости принудительного начала ETL трансформации <br />
		/// true: если необходимо выполнить трансфер проигнорировав состояния <br />
		/// false: если необходимо провести проверку состояний перед запуском трансфера.
		/// </param>
		/// <param name="cancellationToken">Токен для отмены операции</param>
		/// <returns>Созданный узел датасета</returns>
		/// <exception cref="ObjectNotFoundException">
		/// Если при создании узла датасета передаётся несуществующий идентификатор группы узлов датасетов
		/// </exception>
		/// <exception cref="NoDeclaredFieldsException">Если у создаваемого узла датасета не объявлены поля</exception>
		/// <exception cref="EtlTransferFailedException">Если при вставке данных в создаваемый узел датасета произошла ошибка</exception>
		private async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetInnerAsync(
			string userId, string ownerId, DataSet dataSet, Dictionary<string, string> dataSetParams,
			List<DataSetField>? dataSetFields, List<DataSetTransformation>? transformations, bool etlTransferStart,
			bool forceTransferStart, CancellationToken cancellationToken)
		{
			// Флаг заполнения полей
			var hasFields = dataSetFields!.Count > 0;
			// dataSetFields must not be null. IsFilledDataSet is true exactly when at least one
			// field is given.
			dataSet.IsFilledDataSet = hasFields;

			// Создает результат для создания датасета
			var opCreateResult = CreateDataSetResult(dataSet, ownerId);

			// Проверяет результат создания датасета на ошибку
			if (opCreateResult.OperationError != OperationError.Ok)
			{
				return OperationResult.InternalServerError<CreateDataSetResponse>();
			}

			// Создает результат для создания, параметров, полей
			var opCreateResultDefault = CreateDataSetDefaultDataResult(opCreateResult.Body!.Value, dataSetParams,
				dataSetFields!);


			// Проверяет результат создания параметров, полей и фильтров на ошибку
			if (opCreateResultDefault.OperationError != OperationError.Ok)
			{
				return OperationResult.InternalServerError<CreateDataSetResponse>();
			}

			// The view model is created empty and filled only with joins and unions. Its other
			// properties keep their defaults.
			var dataSetInput = new DataSetViewModel();

			// A null or empty collection skips this step.
			if (dataSet.SlaveDataSets?.Count > 0)
			{
				foreach (var slaveDataSet in dataSet.SlaveDataSets)
				{
					var joinTo = new DataSetJoinToViewModel()
					{
						Id = slaveDataSet.Id,
						Name = slaveDataSet.Name,
						DisplayName = slaveDataSet.DisplayName,
						GroupIdentity = slaveDataSet.GroupIdentity,
						CreationDate = slaveDataSet.CreationDate
					};

					dataSetInput.DataSetJoinTo.Add(joinTo);
				}
			}

			if (dataSet.UnionWithDataSets?.Count > 0)
			{
				foreach (var unionDataSet in dataSet.UnionWithDataSets)
				{
					var unionWith = new UnionWithViewModel()
					{
						Id = unionDataSet.Id,
						Name = unionDataSet.Name,
						DisplayName = unionDataSet.DisplayName,
						GroupIdentity = unionDataSet.GroupIdentity,
						CreationDate = unionDataSet.CreationDate
					};

					dataSetInput.UnionWith.Add(unionWith);
				}
			}

			// Проверяет работает ли датасет на расширении
			if (dataSetInput.IsUsingExtDataSource)
			{
				// Проверяет есть ли заполнение полей
				switch (hasFields)
				{
					// Если есть заполнение полей
					case true:
						// Делает вставку в темп
						await _etlHelper.UploadTempTableStructure(dataSet.DataSourceId, dataSet.Id);

						// Событие аудита добавления датасета
						var addDataSet = AuditEventFactory.ForCreateDataSetSuccess(dataSet.Id, dataSet.Name);

						// Выполняет помещение события в аудит
						await _auditLogger.ApplyEventToAuditAsync(userId, addDataSet, "UI", cancellationToken);

						break;
					// Если нет заполнения полей
					case false:
						// Запрос на таблицу, с её полями на расширении и добавление новых, если нет в `DataSetFields`
						await _dataExtensionHelper.UpdateExtDataSetStructure(dataSet);

						// Событие аудита добавления трансформаций датасета
						var addDataSetUpdate = AuditEventFactory.ForUpdateDataSet(dataSet.Id, dataSet.Name);

						// Выполняет помещение события в аудит
						await _auditLogger.ApplyEventToAuditAsync(userId, addDataSetUpdate, "UI", cancellationToken);

						break;
				}
			}

			// Проверяет есть ли у датасета трансформации
			if (transformations is { Count: > 0 })
			{
				// Создает результат для создания трансформаций
				var operationDataSetTransformations =
					await CreateDataSetTransformationResultAsync(opCreateResultDefault.Body!.Value, transformations, cancellationToken);

				// Проверяет результат создания трансформаций на ошибку
				if (operationDataSetTransformations.OperationError != OperationError.Ok)
				{
					return OperationResult.InternalServerError<CreateDataSetResponse>(operationDataSetTransformations.Message);
				}
			}

			// Выполняет запуск трансфера, если нет трансформаций (данные только с источника) и требуется загрузка данных в узел датасета
			if (etlTransferStart && dataSet.TransferStatus == DataSetTransferStatus.ReadyToTransfer)
			{
				// The user name is passed as an empty string, so a forced cancel records the
				// previous job as canceled by user ''.
				var startEtlTransferOperationResult =
					await StartEtlTransferReturnIdAsync(dataSet, userId, "", forceTransferStart, cancellationToken);

				// When the transfer is not started (Conflict), no id is stored and creation still
				// reports success. An exception thrown from the start call propagates.
				if(startEtlTransferOperationResult.IsSucceeded)
				{
					dataSet.TransferLongOperationHistoryItemId = (int) startEtlTransferOperationResult.Body!;
					_db.DataSets.Update(dataSet);
					await _db.SaveChangesAsync(cancellationToken);
				}
				
			}

			// Проверяем есть ли этот дашборд в таблице ChangingPreparedDataSources
			var contains = _db.ChangingPreparedDataSources.Any(c => c.NewDataSetId == dataSet.Id && !c.IsFinish);
			
			// Если дашборд есть и он в процессе создания
			if (contains)
			{
				// Изменяет флаг в таблице
				_db.ChangingPreparedDataSources.First(c => c.NewDataSetId == dataSet.Id).IsFinish = true;
				// Saved without the cancellation token.
				await _db.SaveChangesAsync();
			}

			// Получает успешный результат
			var result = GetCreateResult(opCreateResult);

			// The response is built from the initial creation result, not from the later steps.
			return OperationResult.Success(result);
		}

		/// <summary>
		/// Проверка трансформаций на наличие запрещённых символов
		/// </summary>
		private async Task<bool> CheckTransformationHeadersAsync(int dataSourceId, int? dataSetId, CancellationToken cToken)
		{
			var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();
			QueryBuilder fieldsQuery = await dataWarehouse.GetTempTableQuery(dataSourceId, dataSetId, true, false, cToken);
			var queryResult = await dataWarehouse.GetDataWarehouseQueryResult(fieldsQuery, 1, true, cToken);
			// Row 0 of the result is taken as the column header names, and an empty result would
			// throw here.
			var resultHeaders = Enumerable.ToList(queryResult.QueryData.QueryResult[0]);

			List<string> invalidHeaders = resultHeaders.Where(f => EtlHelper.CheckProhibitedSymbols(f)).ToList();
			// True means at least one header contains a prohibited symbol.
			return invalidHeaders.Count != 0;
		}

		#endregion

		#region Удаления Dataset

		/// <summary>
		/// Удаляет датасет и всех его потомков (трансформации, зависимости)
		/// </summary>
		/// <param name="datasetId">Идентификатор датасета</param>
		/// <param name="cToken"></param>
		/// <param name="needAudit">Нужно ли указывать в аудите удаление связей с датасетами</param>
		/// <returns></returns>
		public async Task<IOperationResult> DeleteDataSetAsync(int datasetId, bool needAudit = true,
			CancellationToken cToken = default)
		{
			// The deletion runs later as a background job, and the caller receives the job id with
			// Accepted right away. A missing data set is found only inside the job, so it fails
			// the job instead of producing a not-found response.
			var hangFireDeleteJobId = await _backgroundProcessing.ScheduleWithBackProcessesStoppingAndDelay(async () =>
				{
					// Находит узел датасета с идентификатором
					var targetDataSet = await _db.DataSets.FirstOrDefaultAsync(x => x.Id == datasetId, cToken);

					// Pending unsaved changes on the shared context are dropped, so the saves made
					// by the deletion do not write them as well.
					DbContextUtils.DiscardNotSavedChanges(_db);

					if (targetDataSet is null)
					{
						throw new ObjectNotFoundException();
					}

					DbContextUtils.ClearDbContextCache(_db);

					// With ForceYielding the continuation always runs asynchronously, even when
					// the task has already completed.
					await DeleteDataSetNoAccessCheckAsync(targetDataSet, needAudit, cToken)
						.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
				}, cToken)
				.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

			return OperationResult.Accepted(hangFireDeleteJobId);
		}

		/// <summary>
		/// Удаление подготовленного датасета.
		/// </summary>
		/// <param name="targetDataSet">Подготовленный датасет для удаления</param>
		/// <param name="needAudit">Нужно ли указывать в аудите удаление связей с датасетами</param>
		/// <param name="cToken"></param>
		/// <returns></returns>
		private async Task<IOperationResult> DeleteDataSetNoAccessCheckAsync(DataSet targetDataSet,
			bool needAudit = true, CancellationToken cToken = default)
		{
			Console.WriteLine($"DeleteDataSetNoAccessCheckAsync стартовало");

			Guid auditLongOperationId = Guid.NewGuid();
			// Id and parent id are captured here because they are used after the entity is removed
			// and saved.
			var chosenDataSetId = targetDataSet.Id;
			var parentDataSetId = targetDataSet.ParentDataSetId;

			var dataSources = new List<DataSource>();

			var persistentLongOperationId = Guid.NewGuid();
			// The fake data source id is tested first. Because of the short-circuit, DataSource is
			// dereferenced only for other data sets, and for those it must be loaded. A migration
			// history item is written only for a root data set that has no transfer history item
			// yet.
			if ((targetDataSet.DataSourceId == ServiceConstants.FakeDataSourceId ||
			     targetDataSet.DataSource.Type != DataSourceType.Ext)
			    && targetDataSet.ParentDataSetId == null
			    && targetDataSet.TransferLongOperationHistoryItemId == null)
			{
				var timelineRule = LongOperationsImpactReadinessTimelineRuleFactory.ForDataSetDeletion();
				var longOperationHistoryItem = LongOperationsHistoryItemFactory.ForDatasetDataMigration(
					persistentLongOperationId, targetDataSet.Id, targetDataSet.Id, timelineRule);
				_db.LongOperationsHistoryItems.Add(longOperationHistoryItem);

				targetDataSet.TransferLongOperationHistoryItem = null;
				_db.DataSets.Update(targetDataSet);

				await _db.SaveChangesAsync(cToken);
				DbContextUtils.ClearDbContextCache(_db);
			}

			using (var scope = new TenancyServiceScope())
			{
				var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();

				// Only extension-backed data sets have temporary table data. A failure to remove
				// it is logged and does not stop the deletion.
				if (targetDataSet.DataSource.Type == DataSourceType.Ext)
				{
					try
					{
						await dataWarehouse.RemoveTemporaryTableData(targetDataSet.DataSource.Id, targetDataSet.Id,
							cToken);
					}
					catch (Exception e)
					{
						_logger.LogError(e, "Error while removed temp table");
					}
				}

				var dataUploadServices = scope.Current.DataUploadServiceFactory.Build();
				// An exception here propagates and aborts the deletion. The migration history item
				// saved above stays in place.
				await dataUploadServices.DataSetTableService.DropDataSetTableAsync(targetDataSet.Id, false, cToken);
			}

			try
			{
				// Lookup data sources are gathered before the transformations are removed below,
				// since that removal takes away the LookUpTransformation entries. Their DataSets
				// are loaded so indexes can be rebuilt after deletion.
				foreach (var etlTransformation in targetDataSet!.DataSetTransformations)
				{
					if (etlTransformation.Transformation is LookUpTransformation lookUpTransformation)
					{
						var lookupTableDataSource =
							await _db.DataSources.FirstOrDefaultAsync(i =>
								i.Id == lookUpTransformation.LookUpTableDataSource, cancellationToken: cToken);
						if (lookupTableDataSource is not null)
						{
							await _db.Entry(lookupTableDataSource).Collection(t => t.DataSets)
								.LoadAsync(cToken);

							dataSources.Add(lookupTableDataSource);
						}
					}
				}

				// Циклом удаляет все трансформации датасета (если они есть) без учета основых данных
				foreach (var etlHandler in _etlHandlers)
				{
					await etlHandler.RemoveDataSetTransformationsAsync(chosenDataSetId, false, true);
				}
			}
			catch (Exception ex)
			{
				// A failure while collecting lookups or removing transformations does not stop the
				// deletion. It marks the data set TransferError, saves that, and the steps below
				// still run.
				_logger.LogWarning($"Удаление DataSet {chosenDataSetId} прошло не успешно: {ex.Message}");
				_logger.LogInformation($"Установки статуса DataSet {chosenDataSetId} на: {DataSetTransferStatus.TransferError}");
				targetDataSet.TransferStatus = DataSetTransferStatus.TransferError;
				await _db.UpdateEntityInExecutionStrategyAsync(targetDataSet);
				await _db.SaveChangesAsync(cToken);
			}

			List<OperationResult<IConnectionInfo>?> connectionInfos = new();

			foreach (var dataSource in dataSources)
			{
				try
				{
					var connection =
						_dataHandlerFactories.ActiveGetConnectionData(dataSource.To(new DataSourceOptions()), false);
					connectionInfos.Add(connection);
				}
				catch (Exception e)
				{
					MessageWrite("Исключение: удаление датасета " + e);
				}
			}

			// Удаление всех зависимостей, если они есть
			await RemoveDataSetDependencies(_db, targetDataSet, true);

			// Children are moved up to the deleted data set's own parent, so a chain A -> B -> C
			// becomes A -> C when B is deleted. Children of a root data set end up with no parent.
			var childDataSets = await _db.DataSets
				.Where(x => x.ParentDataSetId == chosenDataSetId)
				.ToListAsync(cToken);

			foreach (var childDataSet in childDataSets)
			{
				childDataSet.ParentDataSetId = parentDataSetId;
				childDataSet.TransferLongOperationHistoryItem = null;
				// Saves synchronously once per child.
				_db.SaveChanges();
			}

			// Parameters and filters are removed explicitly. They are saved in one go with the
			// data set update below.
			var dataSetParameters = await _db.DataSetParameters.Where(x => x.DataSetId == chosenDataSetId)
				.ToListAsync(cToken);
			_db.DataSetParameters.RemoveRange(dataSetParameters);

			var dataSetFilters = await _db.DataSetFilters.Where(x => x.DataSetId == chosenDataSetId)
				.ToListAsync(cToken);
			_db.DataSetFilters.RemoveRange(dataSetFilters);

			targetDataSet.TransferLongOperationHistoryItem = null;
			_db.DataSets.Update(targetDataSet);

			await _db.SaveChangesAsync(cToken);

			// The removal is attributed in the audit to the data set's creator, not to the caller.
			var removeEvent = AuditEventFactory.ForRemoveDataSet(auditLongOperationId, chosenDataSetId);

			await _auditLogger.ApplyEventToAuditAsync(targetDataSet.CreatorAccountId, removeEvent,
				"DeleteDataSetNoAccessCheckAsync", cToken);

			if (targetDataSet.DataSetType == DataSetType.ExtensionData)
			{
				var fields = await _db.DataSetFields
					.Where(x => x.DataSetId == chosenDataSetId)
					.ToArrayAsync(cToken);
				var keyFields = fields
					.Select(TransferFieldsFactory.Build)
					.Select(x => x.SetName(FormulaGlobalFunctions.GetDataSetFieldProperties(x.Formula).Name!))
					.Where(TransferKeyFieldsExpressions.IsKeyField)
					.ToArray();
				try
				{
					// This throws inside the try, so a detached extension data set only logs a
					// warning and deletion goes on.
					if (targetDataSet.ParentDataSet is null)
					{
						throw new DataSetNotAttachedException(chosenDataSetId, targetDataSet.ExtObjectName!);
					}

					var dataSource = targetDataSet.ParentDataSet.DataSource;

					// BeingReferencedDataSets must be loaded. All reference removals run
					// concurrently, and one failure skips only the warning-logged part.
					var tasks = targetDataSet.BeingReferencedDataSets!
						.Select(x => _dataWarehouseService.RemoveDependentTableReferencesAsync(dataSource,
							TransferTableProps.FromDataSet(x)!, keyFields)
						);
					await Task.WhenAll(tasks);
				}
				catch (Exception e)
				{
					_logger.LogWarning(e, "Зависимые от таблицы на расширении не будут удалены");
				}

				// This is in its own try, so key fields and fields are still removed on the
				// extension when the reference removal above failed.
				try
				{
					await _dataExtensionHelper.RemoveKeyFields(targetDataSet);
					await _dataExtensionHelper.RemoveFields(targetDataSet);
				}
				catch (Exception e)
				{
					_logger.LogWarning(e, "Таблица будет удалена из памяти, но не с расширения " +
					                      "(возможно она была уже удалена)");
				}
			}

			try
			{
				if (persistentLongOperationId != Guid.Empty)
				{
					await _dataWarehouseService.UpdateAllPersistentReferencesAsync(persistentLongOperationId, null, false, cToken);
				}
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "Не удалилось время выгрузки датасета: {DataSetId}", chosenDataSetId);
			}


			_db.DataSets.Remove(targetDataSet);
			// With needAudit false, audit recording is turned off before the final save that
			// removes the data set row.
			if (!needAudit)
			{
				_db.RemoveAudit();
			}
			await _db.SaveChangesAsync(cToken);

			try
			{
				foreach (var dataSource in dataSources)
				{
					// Indexes are rebuilt for each lookup data source using the first of its
					// loaded data sets. First throws on an empty collection; this is caught below
					// and only written as a message. CancellationToken.None keeps the rebuild
					// independent of the request token.
					await _etlHelper.CreateIndexes(new EtlTransformationParam
					{
						DataSourceId = dataSource.Id,
						ParentDataSetId = ((IEnumerable<DataSet>)dataSource.DataSets).Select(x => x.Id).First()
					}, CancellationToken.None);
				}
			}
			catch (Exception e)
			{
				MessageWrite("Исключение: удаление датасета " + e);
			}

			return OperationResult.Success();
		}

		#endregion

		#region Замена Dataset

		/// <summary>
		/// Возвращаёт список замещаемых датасетов для выбранных источников данных. 
		/// </summary>
		/// <param name="user">Пользователь, инициирующий выполнение метода</param>
		/// <param name="cancellationToken">Токен завершения операции</param>
		/// <param name="appId">ИД приложения, в котором производится замена</param>
		/// <returns>
		/// Коллекция замещаемых датасетов,
		/// пользователь не является владельцем, возвращается пустая коллекция
		/// </returns>
		[Obsolete("Использовать ModelService.GetDataSetsForReplaceAsync. Удалить после замены внешнего API на POST model/[appId]/replaced-datasets/list.")]
		public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetReplaceDataSetsAsync(
			Guid appId,
			ClaimsPrincipal user,
			CancellationToken cancellationToken)
		{
			// Loaded without tracking. Owners of the data sources are included, and split queries
			// avoid one wide join.
			var app = await _db.Applications
				.Include(a => a.DataSetCollection)
				.Include(a => a.DataSources)
				.ThenInclude(ds => ds.Owner)
				.AsSplitQuery()
				.AsNoTracking()
				.FirstOrDefaultAsync(x => x.ApplicationId == appId, cancellationToken);

			if (app is null)
			{
				return OperationResult.ObjectNotFound<DataBodyResponse<List<ReplaceDataSetResponse>>>($"Приложение не найдено");
			}

			var dataSources = EtlHelper.FilterDatasources(app.DataSources, appId);

			//НЕ ИЗМЕНЯТЬ!!! Пользователи видят датасеты, которые были созданы на источниках в Приложении. Если на источнике данных создать датасет, то он нигде не появится пока его не добавить в Приложение.
			// Взять из settingsModel.Datasets если нет то пропустить. Для выбранных датасетов, загружаем необходимые атрибуты

			//Все приложения
			var applications = await _db.Applications.Where(x => x.ApplicationType == ApplicationType.Model)
				.ToArrayAsync();


			List<int> mainDataSetIds = [];
			Dictionary<int, string> dataSetNames = [];

			foreach (var ds in dataSources)
			{
				// Only data sets in the Registered state are offered for replacement.
				foreach (var d in ds.DataSets.Where(a => a.CurrentState == DatasetState.Registered))
				{
					// dataSet == null - прерывает вариант выполнения, всё остальное прокатит
					if (d == null)
					{
						continue;
					}

					bool isContine = false;

					// Проверка на то чтобы датасет не был добавлен в приложение типа отчет и в текущем приложение (применяется точное совпадение)
					foreach (var item in applications)
					{
						// A data set is left out if any model application other than this one
						// contains it.
						if (item.DataSetCollection.Contains(d) && item.ApplicationId != appId)
						{
							isContine = true;
						}
					}

					if (isContine == false)
					{
						mainDataSetIds.Add(d.Id);
						// TryAdd keeps the first name seen when the same id turns up under several
						// data sources.
						dataSetNames.TryAdd(d.Id, d.Name);
					}
				}
			}

			var resultDto = new List<ReplaceDataSetResponse>();

			foreach (var id in mainDataSetIds)
			{
				// One query runs per candidate data set.
				var transformations = await _db.DataSetTransformations
					.Where(tr => tr.DataSetId == id)
					.Include(tr => tr.DataSet)
					.AsSplitQuery()
					.ToArrayAsync(cancellationToken);


				var tabAttributes = new List<AttributeDescription>();

				foreach (var item in transformations)
				{
					var attribute = _etlHelper.GetValidTransformationAttribute<string>(item, "TargetDataSet");

					if (attribute?.Value != null) // замена данных датасета во все трансформации
					{
						try
						{
							// A value that cannot be deserialized is logged, and this
							// transformation adds no attribute.
							var par =
								JsonSerializer.Deserialize<TargetDataSetTransformationParam>(attribute.Value,
									TargetDataSetTransformationParam.JsonOptions);

							// Missing table names become empty strings, not nulls.
							var target = par?.TargetTableName ?? string.Empty;

							var source = par?.SourceTableName ?? string.Empty;

							tabAttributes.Add(new AttributeDescription("TargetDataSet", target, source));
						}
						catch (Exception exception)
						{
							_logger.LogWarning(exception,
								$"Ошибка при обработке трансформаций DataSetId '{id}' не удален в замещении");
						}
					}
					else // Если трансформации датасета был удален, отображаем только Id
					{
						try
						{
							// A ready-to-transfer root data set with a transformation that lacks
							// the TargetDataSet attribute aborts the whole request with
							// BadRequest. Results collected for other data sets are discarded.
							if (item.DataSet != null
							    && item.DataSet.TransferStatus == DataSetTransferStatus.ReadyToTransfer
							    && item.DataSet.ParentDataSetId == null)
							{
								return OperationResult.BadRequest<DataBodyResponse<List<ReplaceDataSetResponse>>>($"Ошибка при обработке трансформаций DataSetId '{id}' не удален в замещении");
							}

							string target;
							string source;
							// Aggregation and destination-table options are read with
							// case-insensitive property names. Any other group is only logged and
							// contributes nothing.
							if (item.TransformationGroup == TransformationGroup.Aggregation)
							{
								var options = new JsonSerializerOptions()
								{
									PropertyNameCaseInsensitive = true
								};
								var ds =
									JsonSerializer.Deserialize<AggregationStarsTransformation>(item.Options, options);

								_logger.LogWarning($"DataSetId: {id}, Aggregation- удален");
								// A null result skips to the next transformation of the same data
								// set.
								if (ds == null)
								{
									continue;
								}

								target = ds.TargetTableName;
								source = ds.SourceTableName;
								tabAttributes.Add(new AttributeDescription(ETLHelper.FindPropertyName(ds), target,
									source));
							}
							else if (item.TransformationGroup == TransformationGroup.DestinationTable)
							{
								var options = new JsonSerializerOptions()
								{
									PropertyNameCaseInsensitive = true
								};
								var ds = JsonSerializer.Deserialize<DataSetDestinationTransformation>(item.Options,
									options);

								_logger.LogWarning($"DataSetId: {id}, DataSetDestinationTransformation- удален");
								if (ds == null)
								{
									continue;
								}

								target = ds.TargetTableName;
								source = ds.SourceTableName;
								tabAttributes.Add(new AttributeDescription(ETLHelper.FindPropertyName(ds), target,
									source));
							}
							else
							{
								_logger.LogWarning(
									$"DataSetId: {id}, '{item.TransformationGroup}' - данные о трансформации отсутствуют в базе. Датасет будет удален из замещения.");
							}
						}
						catch (Exception exception)
						{
							_logger.LogWarning(
								new EventId(1, $"({id})-DeletedTransformation"),
								exception, $"Ошибка при обработке трансформаций DataSetId '{id}' не удален в замещении");
						}
					}
				}

				// The indexer cannot miss: every id in mainDataSetIds was added to dataSetNames in
				// the same step.
				resultDto.Add(new ReplaceDataSetResponse { DataSetId = id, DataSetName = dataSetNames[id], ReplaceTransformationData = tabAttributes });
			}

			return OperationResult.Success(new DataBodyResponse<List<ReplaceDataSetResponse>>(resultDto));
		}

		/// <summary>
		/// Асинхронно запускает процесс трансфера данных ETL и обрабатывает завершение трансфера.
		/// </summary>
		/// <param name="etlTable">Таблица ETL для трансфера.</param>
		/// <param name="userId">Идентификатор пользователя, инициировавшего (пере)трансфер.</param>
		/// <param name="userName">Имя пользователя, инициировавшего (пере)трансфер.</param>
		/// <param name="forceTransferStart">Принудительно запустить трансфер.</param>
		/// <param name="cancellationToken">Токен отмены для асинхронных операций.</param>
		public async Task StartEtlTransferAsync(EtlTable etlTable, string userId, string userName,
			bool forceTransferStart, CancellationToken cancellationToken)
		{
			string jobId = $"etl_loader_dataSet_{etlTable.Id}";
			// Reads every job currently in the Processing state, from index 0 up to int.MaxValue.
			var processingJobs = Hangfire.JobStorage.Current.GetMonitoringApi().ProcessingJobs(0, int.MaxValue);

			// Only jobs whose method is named StartEtlTransferAsync are considered. Their first
			// argument is cast to int, which matches the id-based overload enqueued below and
			// throws for a job whose first argument is not a boxed int.
			var processingJobsList = processingJobs.Where(j =>
					j.Value.Job?.Method.Name == nameof(StartEtlTransferAsync) &&
					(int)j.Value.Job.Args[0] == etlTable.Id) //[0] - etlTable id
				.ToList();

			// A transfer counts as running if the fixed-id job is in the Processing state or any
			// matching job is being processed.
			if (_backgroundProcessing.GetJobState(jobId) == "Processing" || processingJobsList.Any())
			{
				if (forceTransferStart) //Экстренная остановка фоновых процессов и принудительное выполнение трансфера
				{
					using var connection = Hangfire.JobStorage.Current.GetConnection();
					var recurringJobs = connection.GetRecurringJobs();
					// Only the last run of the recurring job is deleted. The recurring definition
					// itself stays registered.
					var recurringJob = recurringJobs?.Find(j => j.Id == jobId);
					//Удаляем повторяющиеся задачи
					if (recurringJob is not null && !string.IsNullOrEmpty(recurringJob.LastJobId))
					{
						_backgroundProcessing.Delete(recurringJob.LastJobId);
					}

					//Удаляем текущие задачи
					foreach (var job in processingJobsList)
					{
						_backgroundProcessing.Delete(job.Key);
					}

					// The newest Processing info row for this table is marked Canceled, so the row
					// created below becomes the only Processing one.
					var lastJobInfo = await _db.DataTransferJobInfos
						.Where(i => i.EtlTableId == etlTable.Id && i.Status == DataTransferJobStatus.Processing)
						.OrderByDescending(i => i.DateStart).FirstOrDefaultAsync(cancellationToken);

					if (lastJobInfo is not null)
					{
						lastJobInfo.Status = DataTransferJobStatus.Canceled;
						lastJobInfo.DateEnd = DateTime.UtcNow;
						lastJobInfo.Comment = $"Canceled by user '{userName}'";
						_db.Update(lastJobInfo);
						await _db.SaveChangesAsync(cancellationToken);
					}
				}
				else
				{
					// Without force, the method returns here and nothing is enqueued.
					var lastStartedInfo = _db.DataTransferJobInfos
						.Where(i => i.EtlTableId == etlTable.Id && i.Status == DataTransferJobStatus.Processing)
						.OrderBy(x => x.Id).Last();

					return;
				}
			}

			// The info row is saved with Processing status before the job is enqueued, so a check
			// made in between already sees the transfer as running.
			var newJobInfo = new DataTransferJobInfo
			{
				EtlTableId = etlTable.Id,
				UserId = userId,
				UserName = await _usersService.GetUserName(userId),
				DateStart = DateTime.UtcNow,
				Status = DataTransferJobStatus.Processing
			};
			_db.Add(newJobInfo);
			await _db.SaveChangesAsync(cancellationToken);

			//Запуск (пере)трансфера датасета
			_backgroundProcessing.Enqueue(() =>
				StartEtlTransferAsync(etlTable.Id, userId, false, forceTransferStart, cancellationToken));
		}

		/// <summary>
		/// Асинхронно запускает процесс трансфера данных ETL и обрабатывает завершение трансфера.
		/// </summary>
		/// <param name="dataSet">Набор данных для трансфера.</param>
		/// <param name="userId">Идентификатор пользователя, инициировавшего (пере)трансфер.</param>
		/// <param name="userName">Имя пользователя, инициировавшего (пере)трансфер.</param>
		/// <param name="forceReload"></param>
		/// <param name="cancellationToken">Токен отмены для асинхронных операций.</param>
		private async Task<OperationResult<int>> StartEtlTransferReturnIdAsync(DataSet dataSet, string userId,
			string userName, bool forceReload, CancellationToken cancellationToken)
		{
			string jobId = $"etl_loader_dataSet_{dataSet.Id}";
			var processingJobs = Hangfire.JobStorage.Current.GetMonitoringApi()
				.ProcessingJobs(0, int.MaxValue);

			var processingJobsList = processingJobs.Where(j =>
					j.Value.Job?.Method.Name == nameof(StartEtlTransferAsync) &&
					(int)j.Value.Job.Args[0] == dataSet.Id) //[0] - dataSet id
				.ToList();

			if (_backgroundProcessing.GetJobState(jobId) == "Processing" || processingJobsList.Any())
			{
				if (forceReload) //Экстренная остановка фоновых процессов и принудительное выполнение трансфера
				{
					// The connection is disposed as soon as the recurring job list has been read.
					List<RecurringJobDto>? recurringJobs;
					using (var connection = Hangfire.JobStorage.Current.GetConnection())
					{
						recurringJobs = connection.GetRecurringJobs();
					}

					var recurringJob = recurringJobs?.Find(j => j.Id == jobId);
					//Удаляем повторяющиеся задачи
					if (recurringJob is not null && !string.IsNullOrEmpty(recurringJob.LastJobId))
					{
						_backgroundProcessing.Delete(recurringJob.LastJobId);
					}

					//Удаляем текущие задачи
					foreach (var job in processingJobsList)
					{
						_backgroundProcessing.Delete(job.Key);
					}

					var lastJobInfo = await _db.DataTransferJobInfos
						.Where(i => i.EtlTableId == dataSet.Id && i.Status == DataTransferJobStatus.Processing)
						.OrderByDescending(i => i.DateStart).FirstOrDefaultAsync(cancellationToken);

					if (lastJobInfo is not null)
					{
						lastJobInfo.Status = DataTransferJobStatus.Canceled;
						lastJobInfo.DateEnd = DateTime.UtcNow;
						lastJobInfo.Comment = $"Canceled by user '{userName}'";
						_db.Update(lastJobInfo);
						await _db.SaveChangesAsync(cancellationToken);
					}
				}
				else
				{
					// Without force, the caller gets Conflict carrying the id of the latest
					// Processing info row. If a job is running but no such row exists, an
					// exception is thrown instead.
					var lastStartedInfo = _db.DataTransferJobInfos
						.Where(i => i.EtlTableId == dataSet.Id && i.Status == DataTransferJobStatus.Processing)
						.OrderBy(x => x.Id).LastOrDefault();

					if (lastStartedInfo is not null)
					{
						return OperationResult.Conflict<int>(lastStartedInfo.Id);
					}

					throw new DataSetTransferNotPreparedException(dataSet.Id, dataSet.Name);
				}
			}

			var newJobInfo = new DataTransferJobInfo
			{
				EtlTableId = dataSet.Id,
				UserId = userId,
				UserName = await _usersService.GetUserName(userId),
				DateStart = DateTime.UtcNow,
				Status = DataTransferJobStatus.Processing
			};
			_db.Add(newJobInfo);
			// The enqueued call below always passes true as the fourth argument, whatever
			// forceReload was.
			await _db.SaveChangesAsync(cancellationToken);

			//Запуск (пере)трансфера датасета
			_backgroundProcessing.Enqueue(() => StartEtlTransferAsync(dataSet.Id, userId, false, true, cancellationToken));

			// The id of the new info row is returned, and CreateDataSetInnerAsync stores it as the
			// transfer history item id.
			return OperationResult.Success<int>(newJobInfo.Id);
		}

		/// <summary>
		/// Загружает данные набора данных в хранилище данных и обрабатывает завершение трансфера.
		/// </summary>
		/// <param name="dataSetId">Идентификатор набора данных для загрузки.</param>
		/// <param name="forceReload">Принудительная перезагрузка набора данных.</param>
		/// <param name="user">Пользователь, инициировавший операцию.</param>
		/// <param name="cToken">Токен отмены для асинхронных операций.</param>
		public async Task<IOperationResult<int>> LoadDataSetToDwhAsync(int dataSetId, bool forceReload,
			ClaimsPrincipal user, CancellationToken cToken = default)
		{
			var dataSet = await _db.DataSets.FirstOrDefaultAsync(x => x.Id == dataSetId, cancellationToken: cToken);

			// The user name falls back to the identity name when there is no full name claim.
			return await StartEtlTransferReturnIdAsync(dataSet, user.GetUserId()!,
				user.GetUserFullName() ?? user.Identity!.Name!, forceReload, cToken);
		}

		#endregion

		#region Изменение Dataset

		/// <summary>
		/// Редактирует датасет
		/// </summary>
		/// <param name="dataSetInput">Входная модель нового датасета</param>
		/// <param name="id">Идентификатор старого датасета</param>
		/// <param name="user">Пользователь обновляющий датасет</param>
		/// <param name="cancellationToken">Токен завершения операции</param>
		/// <returns></returns>
		public async Task<IOperationResult> ChangeDataSetAsync(DataSetViewModel dataSetInput, int id, ClaimsPrincipal user,
			CancellationToken cancellationToken)
		{
			var userId = user.GetUserId()!;

			// Выполняет запрос для получения настроек БД
			var options = await _db.DatabaseSettings
				.FirstOrDefaultAsync(cancellationToken: cancellationToken);

			// Проверяет есть ли настройки и получает с них срок выгрузки данных
			var sessionExpire = options?.AuditUploadTime ?? 1;

			#region Событие аудита обновления датасета

			// Событие аудита обновления датасета
			var updateDsOperationId = Guid.NewGuid();

			// The start event is logged before validation. sessionExpire falls back to 1 when
			// there is no settings row.
			var updateDsEvent = AuditEventFactory.ForUpdateDataSet(updateDsOperationId, id);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, updateDsEvent, "UI", cancellationToken);

			#endregion

			#region Проверка запроса

			// Проверяет входную модель на ошибку
			var valid = dataSetInput.FieldsDescriptions!
				.Select(FormulaGlobalFunctions.GetFormulaFieldProperties)
				.All(x => x.TableAlias != null);

			// Если результат проверки отрицательный
			if (valid == false)
			{
				const string message = "Один или несколько столбцов имеют некорректную формулу";

				// Событие аудита обновления датасета об ошибке
				var updateDataSetResultEventFail = AuditEventFactory.ForUpdateDataSetResult(
					updateDsOperationId, false, null, null, null, sessionExpire);

				// Выполняет применение события к аудиту
				await _auditLogger.ApplyEventToAuditAsync(userId, updateDataSetResultEventFail, "UI", cancellationToken);

				return OperationResult.BadRequest(message);
			}

			#endregion

			#region Найти датасет

			// Находит узел датасета
			var sourceDataSet = await _db.DataSets.FirstOrDefaultAsync(x => x.Id == id,
				cancellationToken: cancellationToken);

			// Проверяет его наличие
			if (sourceDataSet is null)
			{
				// Returns without a result audit event, so the start event logged above stays
				// unpaired.
				return OperationResult.ObjectNotFound();
			}

			// Проверка безопастности: Входные данные не отсылаются к другому DataSource
			var dataSet = dataSetInput.To().DataSet;

			// The data source of an existing data set cannot be changed through this method.
			if (sourceDataSet.DataSourceId != dataSet.DataSourceId)
			{
				return OperationResult.Conflict("Обновление DataSource не поддерживается. Войдите в DataSource с  верным DataSourceId");
			}

			#endregion

			#region Параметры (Update)

			// Событие аудита изменения параметров датасета
			var updateDsParametersOperationId = Guid.NewGuid();

			var updateDsParametersEvent =
				AuditEventFactory.ForUpdateDataSetParameters(updateDsParametersOperationId, id);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, updateDsParametersEvent, "UI", cancellationToken);


			// Выполняет обновление параметров
			var parameters = await _db.DataSetParameters.Where(x => x.DataSetId == id)
				.ToListAsync(cancellationToken);

			// Parameters are replaced wholesale: all stored ones are deleted and the input ones
			// added in one save. Each section below saves on its own, so a failure in a later
			// section leaves the parameter and filter changes in place.
			_db.DataSetParameters.RemoveRange(parameters);

			await _db.DataSetParameters.AddRangeAsync(dataSet.Parameters!, cancellationToken);
			await _db.SaveChangesAsync(cancellationToken);


			// Событие аудита изменения параметров датасета
			var updateDsParametersResultEvent =
				AuditEventFactory.ForUpdateDataSetParametersResult(updateDsParametersOperationId, true, null);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, updateDsParametersResultEvent, "UI", cancellationToken);

			#endregion

			#region Фильтры (Только зависимые потомки, удалить)

			// Событие аудита удаления фильтров
			var deleteDsFiltersOperationId = Guid.NewGuid();

			var deleteDsFiltersEvent =
				AuditEventFactory.ForDeleteDataSetFilters(deleteDsFiltersOperationId, id);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, deleteDsFiltersEvent, "UI", cancellationToken);

			//Цикл выполняет удаление магистральных фильтров и групп
			foreach (var filter in await _db.DataSetFilters.Where(x => x.DataSetId == id).ToListAsync(cancellationToken))
			{
				// A criteria filter's filter group is removed together with the filter.
				if (filter is CriteriaFilter criteriaFilter)
				{
					// Находит группы фильтров в датасете
					var filterGroup =
						await _db.FilterGroups.FirstOrDefaultAsync(x => x.Id == criteriaFilter.FilterGroupId,
							cancellationToken);

					if (filterGroup is not null)
					{
						_db.FilterGroups.Remove(filterGroup);
					}
				}

				_db.DataSetFilters.Remove(filter);
			}

			await _db.SaveChangesAsync(cancellationToken);


			// Событие аудита удаления фильтров датасета
			var deleteDsParametersResultEvent =
				AuditEventFactory.ForDeleteDataSetFiltersResult(deleteDsFiltersOperationId, true, null);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, deleteDsParametersResultEvent, "UI", cancellationToken);

			#endregion

			#region Обновление полей (Update)

			// Переменная для проверки смены источника данных
			var areDataSourcesDifferent = dataSetInput.DataSourceId != sourceDataSet.DataSourceId;

			// The old name is captured before the field update, which may re-reference the remote
			// table under the new name.
			var oldDataSetName = sourceDataSet.Name;

			var resultDataSetFields = await UpdateDataSetFieldsAsync(sourceDataSet, dataSetInput,
				areDataSourcesDifferent, oldDataSetName, cancellationToken);

			// Если создание полей завершилось с ошибкой
			if (resultDataSetFields.OperationError != OperationError.Ok)
			{
				var resultDataSets = AuditResources.DatasetCreationCompletedWithError;

				var resultMessageFail = AuditMessagesTemplates.OperationHasBeenInterrupted(resultDataSets,
					resultDataSetFields.Message);

				// Событие аудита обновления датасета об ошибке
				var dataSetFieldFail = AuditEventFactory.ForUpdateDataSetResult(updateDsOperationId, false,
					resultMessageFail, resultDataSetFields.OperationError, null, sessionExpire);

				// Выполняет применение события к аудиту
				await _auditLogger.ApplyEventToAuditAsync(userId, dataSetFieldFail, "UI", cancellationToken);

				return OperationResult.InternalServerError(resultDataSetFields.Message);
			}

			#endregion

			#region Обновление трансформаций (Update)

			// This id is written to the data set as LongOperationForTransferId and into the audit
			// events, which links the two.
			var etlLongOperationId = Guid.NewGuid();

			// Выполняет обновление трансформаций
			var resultDataSetTransformations = await _db.SetDataSetTransformationAsync(
				dataSetInput.DataSetTransformations, userId, cancellationToken);

			// Если обновление заботы трансформаций датасета завершилось с ошибкой
			if (resultDataSetTransformations.OperationError != OperationError.Ok)
			{
				var result = AuditResources.DatasetCreationCompletedWithError;

				var transformationMessage = AuditMessagesTemplates.OperationHasBeenInterrupted(result,
					resultDataSetTransformations.Message);

				// Событие аудита обновления датасета об ошибки
				var updateDsOperationEvent = AuditEventFactory.ForUpdateDataSetResult(updateDsOperationId, false,
					transformationMessage, resultDataSetTransformations.OperationError, etlLongOperationId,
					sessionExpire);

				// Выполняет помещение события в аудит
				await _auditLogger.ApplyEventToAuditAsync(userId, updateDsOperationEvent, "UI", cancellationToken);

				return OperationResult.InternalServerError();
			}


			// Событие аудита обновления трансформаций датасета
			var addDsEvent = AuditEventFactory.ForSetDataSetTransformation(updateDsOperationId, sourceDataSet.Id,
				dataSetInput.DataSetTransformations!.Count, sourceDataSet.Name, sourceDataSet.GroupIdentity,
				etlLongOperationId);

			// Выполняет помещение события в аудит
			await _auditLogger.ApplyEventToAuditAsync(userId, addDsEvent, "UI", cancellationToken);

			#endregion

			#region Обновление самого датасета (Update)

			// Выполняет обновление датасета
			var newSourceDataSet = dataSetInput.To().DataSet;

			sourceDataSet.ExtObjectName = newSourceDataSet.ExtObjectName;
			sourceDataSet.Name = newSourceDataSet.Name;
			sourceDataSet.DataLocation = newSourceDataSet.DataLocation;
			sourceDataSet.Custom = newSourceDataSet.Custom;
			sourceDataSet.DisplayName = newSourceDataSet.DisplayName;
			sourceDataSet.TableTypeName = newSourceDataSet.TableTypeName;
			sourceDataSet.ExtLinkedServiceName = newSourceDataSet.ExtLinkedServiceName;
			sourceDataSet.ExtLinkedSchemaName = newSourceDataSet.ExtLinkedSchemaName;
			sourceDataSet.TransferStatus = newSourceDataSet.TransferStatus;
			sourceDataSet.LongOperationForTransferId = etlLongOperationId;
			sourceDataSet.DataSetType = newSourceDataSet.DataSetType;

			sourceDataSet.SetIsFieldListsAllowedFromExecutedTransformations = false;

			// This runs after the input status has been copied, so an input status of
			// TransferError is also stored as NotPrepared.
			if (sourceDataSet.TransferStatus == DataSetTransferStatus.TransferError)
			{
				sourceDataSet.TransferStatus = DataSetTransferStatus.NotPrepared;
			}

			_db.DataSets.Update(sourceDataSet);

			await _db.SaveChangesAsync(cancellationToken);

			#endregion

			#region Событие аудита (Update)

			// Проверяет его отсутствие в контексте
			if (_db.Entry(sourceDataSet).State == EntityState.Detached)
			{
				_db.DataSets.Attach(sourceDataSet);
			}

			var dsResult = string.Format(AuditResources.DatasetSuccessfullyUpdated);

			var resultMessageSuccess = AuditMessagesTemplates.OperationSuccess(dsResult, sourceDataSet.Name);

			// Событие аудита обновления датасета об успехе
			var updateDsResultEvent = AuditEventFactory.ForUpdateDataSetResult(updateDsOperationId, true,
				resultMessageSuccess, null, etlLongOperationId, sessionExpire);

			// Выполняет применение события к аудиту
			await _auditLogger.ApplyEventToAuditAsync(userId, updateDsResultEvent, "UI", cancellationToken);

			#endregion

			if (areDataSourcesDifferent)
			{
				return OperationResult.Success(DataSourceResources.DataSourceChanged);
			}

			return OperationResult.Success();
		}

		/// <summary>
		/// Обновления ДТО для создания полей
		/// </summary>
		/// <param name="sourceDataSet">Таргет датасет</param>
		/// <param name="dataSetInput">Входная модель для добавления датасета</param>
		/// <param name="areDataSourcesDifferent">Выявлена ли смена датасета, у таргет датасета</param>
		/// <param name="oldDataSetName">Старое имя датасета</param>
		/// <returns>Операционный результат создания полей</returns>
		/// <exception cref="Exception">Если не удалось обновить таблицу на расширении</exception>
		public async Task<IOperationResult> UpdateDataSetFieldsAsync(DataSet sourceDataSet,
			DataSetViewModel dataSetInput, bool areDataSourcesDifferent, string? oldDataSetName, CancellationToken cancellationToken = default)
		{
			try
			{
				// Set before any check, so the flag is already true on the tracked entity when
				// this method returns an error.
				sourceDataSet.IsFilledDataSet = true;


				// Every condition must hold: not a Rest source, a non-empty linked service name
				// other than the manual-integration value, no OnlyDwh restriction, and a parent
				// data set. DataSource must be loaded.
				var isSourceDataSetConnectedWithExamination = sourceDataSet.DataSource.Type != DataSourceType.Rest &&
				                                              sourceDataSet.DataSource.LinkedServiceName != null &&
				                                              sourceDataSet.DataSource.LinkedServiceName != "" &&
				                                              sourceDataSet.DataSource.LinkedServiceName !=
				                                              CommonRecords
					                                              .ManualIntegrationLinkedServiceNameValue &&
				                                              sourceDataSet.DataSource.CannotAddAction != DatasetCreationRestriction.OnlyDwh &&
				                                              sourceDataSet.ParentDataSetId != null;

				if (isSourceDataSetConnectedWithExamination)
				{
					await CheckAccessExternalTableAccessibility(sourceDataSet.Id);
				}

				#region Удаление старых (Delete)

				//удаления старых полей, для дальнейшего обновления
				switch (areDataSourcesDifferent)
				{
					// если общий источник данных,то удаляем только не пришедшие
					case false:
					{
						// With the same source, only stored fields whose Id is absent from the
						// input are removed. Input fields with unknown ids are left to the add
						// step below.
						var dataSetFiledsFromDb = _db.DataSetFields
							.Where(x => x.DataSetId == sourceDataSet.Id);

						foreach (var dataSetFild in dataSetFiledsFromDb)
						{
							if (!dataSetInput.DataSetFields.Select(x => x.Id).Contains(dataSetFild.Id))
							{
								_db.DataSetFields.Remove(dataSetFild);
							}
						}

						break;
					}
					// если разные, то удаляем все
					case true:
					{
						var dataSetFiledsFromDb = _db.DataSetFields
							.Where(x => x.DataSetId == sourceDataSet.Id);

						_db.DataSetFields.RemoveRange(dataSetFiledsFromDb);

						break;
					}
				}

				#endregion

				#region Группировка вычисляемых полей (Update + Add)

				// Проверяет является ли датасет таблицей и загружен ли он в DWH
				if (dataSetInput.DataSetFields.Any(f => f.IsComputed)
				    && sourceDataSet.DataSource.Type != DataSourceType.Table
				    && sourceDataSet.TransferStatus == DataSetTransferStatus.Ready)
				{
					if (isSourceDataSetConnectedWithExamination)
					{
						await CheckAccessExternalTableAccessibility(sourceDataSet.Id);
					}

					switch (areDataSourcesDifferent)
					{
						// При совпадении DataSource`ов переименовываем таблицу измерения
						case false:
							// This try covers only the same-source branch. Its failures return 500
							// with the exception message.
							try
							{
								// Находит существующие поля
								var dataSetFields = _db.DataSetFields.Where(df =>
									df.DataSetId == sourceDataSet.Id && !df.IsComputed);

								// Выполняет обновление полей
								var dataSetFieldsInfo = dataSetFields.Select(TransferFieldsFactory.Build)
									.Select(x => x.SetName(
										FormulaGlobalFunctions.GetDataSetFieldProperties(x.Formula).Name!))
									.ToArray();

								//Сравнивает имена выбранных столбцов с именами в таблице на источнике
								var dataSetFieldsFormDwh =
									(await _dataWarehouseService.GetTableFieldsAsync(sourceDataSet.DataSource.Id,
										sourceDataSet.LongOperationForTransferId,
										sourceDataSet.ExtLinkedServiceName!,
										sourceDataSet.ExtLinkedSchemaName!, sourceDataSet.ExtObjectName!))
									.Select(TransferFieldsFactory.Build)
									.Select(x => x.SetName(
										FormulaGlobalFunctions.GetDataSetFieldProperties(x.Formula).Name!))
									.ToArray();

								// Renaming happens only when every non-computed stored field name
								// is found among the warehouse table's fields. For example, 3
								// stored fields all present in the warehouse give 3 == 3. If a
								// warehouse name appears twice, the join yields 4 and the rename
								// is skipped.
								if (dataSetFieldsInfo!.Join(dataSetFieldsFormDwh,
									    source => source.Name,
									    source => source.Name,
									    (source, _) => source).Count() == dataSetFieldsInfo!.Length)
								{
									// Проверяет содержится ли таблица с расширения
									var tableExists = await _dataWarehouseService
										.GetTablesExistRemoteAsync(sourceDataSet.DataSource.Id,
											sourceDataSet.LongOperationForTransferId,
											sourceDataSet.ExtLinkedServiceName!,
											ValueTuple.Create(sourceDataSet.ExtLinkedSchemaName!,
												sourceDataSet.ExtObjectName!));

									// Выполняет переименование в DWH и на расширении
									if (tableExists.Count != 0 &&
									    !string.Equals(tableExists[0].Value, dataSetInput.Name))
									{
										// The remote table is re-referenced under the new name,
										// and the local table is dropped only when the remote
										// table exists and its first entry differs from the new
										// name.
										await _dataWarehouseService.ReferenceRemoteTableAsync(
											sourceDataSet.DataSource.Id,
											sourceDataSet.LongOperationForTransferId,
											sourceDataSet.ExtLinkedServiceName!,
											sourceDataSet.ExtLinkedSchemaName!,
											sourceDataSet.ExtObjectName!, false, dataSetInput.Name);

										await _dataWarehouseService.DropDataSetTableAsync(sourceDataSet.Id);
									}
								}

								break;
							}
							catch (Exception ex)
							{
								_logger.LogWarning(ex, "Error updating dataset fields for source dataset id {SourceDataSetId}", sourceDataSet.Id);

								return OperationResult.InternalServerError(ex.Message);
							}
						// При разных, переименовываем
						case true:
						{
							// Выполняет переименование в DWH и на расширении
							await _dataWarehouseService.ReferenceRemoteTableAsync(
								sourceDataSet.DataSource.Id,
								sourceDataSet.DataSource.LongOperationForReferenceId,
								sourceDataSet.ExtLinkedServiceName!, sourceDataSet.ExtLinkedSchemaName!,
								sourceDataSet.ExtObjectName!, false, dataSetInput.Name, oldDataSetName);

							await _dataWarehouseService.DropDataSetTableAsync(sourceDataSet.Id);

							break;
						}
					}
				}

				#endregion


				#region Добавление полей (Add)

				// Находит существующие поля
				var fieldCount = _db.DataSetFields.Where(df => df.DataSetId == sourceDataSet.Id);

				// Создает поля
				var result = _db.SetDataSetField(dataSetInput.DataSetFields, sourceDataSet.DataSource.Id,
					fieldCount.Count());

				// Проверяет есть ли заполнение полей
				if (dataSetInput.DataSetFields.Count > 0)
				{
					// Диаметрально противоположный IsFilledDataSet при правильном построении порядка операций в ChangeDataSetAsync
					sourceDataSet.Fields = dataSetInput.DataSetFields.Select(x => new DataSetField
					{
						Formula = x.Formula,
						DisplayName = x.DisplayName,
						FieldDataType = x.FieldDataType.Value,
						IsArray = x.IsArray,
						IsComputed = x.IsComputed,
						DataSetId = x.DataSetId
					}).ToArray();

					// Делает вставку в темп
					var isConnectedWithExamination = sourceDataSet.DataSource.Type == DataSourceType.Table
					                                 || sourceDataSet.DataSource.Type == DataSourceType.Rest
					                                 || (sourceDataSet.DataSource.LinkedServiceName != null
					                                     && sourceDataSet.DataSource.CannotAddAction !=
					                                     DatasetCreationRestriction.OnlyDwh
					                                     && sourceDataSet.ExtLinkedSchemaName != null
					                                     && sourceDataSet.ExtObjectName != null);

					// This is wider than the check at the top: Table and Rest sources always
					// qualify, and other sources need a linked service, no OnlyDwh restriction,
					// and both schema and object names.
					if (isConnectedWithExamination)
					{
						await _etlHelper.UploadTempTableStructure(sourceDataSet.DataSource.Id, sourceDataSet.Id);
					}
				}
				else
				{
					// Запрос на таблицу, с её полями на расширении и добавление новых, если нет в `DataSetFields`
					await _dataExtensionHelper.UpdateExtDataSetStructure(sourceDataSet);
				}

				// The result of SetDataSetField is returned as is. The structure upload or update
				// above does not change it, unless it throws.
				return result;

				#endregion
			}
			catch (Exception ex)
			{
				// Every exception in the method, including the accessibility checks, comes back as
				// 500 with its message instead of propagating.
				return OperationResult.InternalServerError(ex.Message);
			}
		}

		#endregion

		#region Массовое удаление Датасетов

		/// <summary>
		/// Асинхронно выполняет операцию массового удаления датасетов, если все датасеты принадлежат одному и тому же источнику данных.
		/// </summary>
		/// <param name="dataSetIds">Массив идентификаторов датасетов для массового удаления</param>
		/// <param name="needAudit">Нужно ли указывать в аудите удаление связей с датасетами</param>
		/// <param name="cToken">Токен для отмены текущей операции</param>
		/// <returns>Результат выполнения операции</returns>
		public async Task<IOperationResult> BulkDeleteDataSetsAsync(int[] dataSetIds, bool needAudit = true,
			CancellationToken cToken = default)
		{
			// Runs as a background job. The caller receives the job id with Accepted before
			// anything is deleted.
			var hangFireDeleteJobId = await _backgroundProcessing.ScheduleWithBackProcessesStoppingAndDelay(async () =>
				{
					// Находит узы датасетов
					var targetDataSets = await _db.DataSets.Where(x => dataSetIds.Contains(x.Id))
						.Include(x=>x.ParentDataSet)
						.Include(x=>x.DataSource)
						.Include(x => x.DataSetTransformations)
						.ThenInclude(x => x.Transformation)
						.Include(x => x.BeingReferencedDataSets)
						.ToArrayAsync(cToken);

					DbContextUtils.DiscardNotSavedChanges(_db);

					// Throws only when none of the ids exist. If some ids are missing, the found
					// data sets are deleted and the rest are ignored.
					if (targetDataSets.Length == 0)
					{
						throw new ObjectNotFoundException();
					}

					var isContinue = false;

					// The whole batch is run again whenever an InvalidOperationException escapes,
					// with no limit on attempts. Any other exception leaves the loop and fails the
					// background job.
					while (isContinue == false)
					{
						try
						{
							await ExecutionStrategyHelper.ApplyExecutionStrategyDbContextQueueAsync(_db, async () =>
							{
								// The context cache is cleared at the start of every attempt, so a
								// retry does not carry entities tracked by the failed one.
								DbContextUtils.ClearDbContextCache(_db);
								// The transaction is begun without the cancellation token.
								await using var transaction = await _db.Database.BeginTransactionAsync();
								foreach (var dataSet in targetDataSets)
								{
									// The cancellation token is not passed, so each deletion runs
									// with the default token.
									await DeleteDataSetNoAccessCheckAsync(dataSet, needAudit);
								}

								try
								{
									// A failed commit is only logged. The loop still ends, because
									// isContinue is set right after this block.
									await transaction.CommitAsync();
								}
								catch (Exception ex)
								{
									_logger.LogWarning(ex,
										"Error occurred while committing transaction for bulk delete Datasets");
								}
							}, cToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
							isContinue = true;
						}
						catch (InvalidOperationException invalidOperationException)
						{
							_logger.LogInformation(invalidOperationException,"Ошибка при массовом удалении датасетов");
						}
					}
				}, cToken)
				.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

			return OperationResult.Accepted(hangFireDeleteJobId);
		}

		#endregion

		#region GetDataSets

		/// <summary>
		/// Возвращает сведения о владельцах и источнике данных датасета
		/// </summary>
		/// <returns></returns>
		public async Task<IOperationResult<AdminDataSetRelatedDto>> GetAdminDataSetRelatedAsync(int dataSetId)
		{
			var dataSet = await _db.DataSets
				.Include(x => x.DataSource)
				.Include(x => x.ParentDataSet)
				.ThenInclude(x => x!.DataSource)
				.ThenInclude(x => x.Owner)
				.FirstOrDefaultAsync(x => x.Id == dataSetId);

			// An unknown id still returns success, with an empty DTO.
			if (dataSet != null)
			{
				var result = new AdminDataSetRelatedDto();
				result.CurrentDataSetDataType = dataSet.DataSource.Type;

				// For a data set with a parent, owner and source details come from the parent's
				// data source.
				if (dataSet.ParentDataSet != null)
				{
					result.DataSetOwner = dataSet.ParentDataSet.DataSource.Owner.FullName!;
					result.DataSourceDescription = $"Расширение используемое датасетом '{dataSet.ParentDataSet.DataSource.DisplayName}'";
					result.DataSourceOwner = dataSet.ParentDataSet.DataSource.Owner.FullName!;
					result.DataSetWhichWorkWithExt = dataSet.ParentDataSet.Name;
				}
				else
				{
					result.DataSetOwner = dataSet.DataSource.Owner.FullName!;
					result.DataSourceDescription = dataSet.DataSource.DisplayName;
					result.DataSourceOwner = dataSet.DataSource.Owner.FullName!;
				}

				return OperationResult.Success(result);
			}

			return OperationResult.Success(new AdminDataSetRelatedDto());
		}

		/// <summary>
		/// Асинхронно получает последовательность наборов данных, связанных с указанными приложениями
		/// </summary>
		/// <param name="appId">Идентификаторы приложений, для которых требуется получить наборы данных</param>
		/// <returns>Последовательность наборов данных, связанных с указанными приложениями</returns>
		public async Task<IReadOnlyList<DataSet>> GetDataSetsByApplicationAsync(int appId)
		{
			// Left as a query, so it is composed into the data set query as a subquery instead of
			// running on its own.
			var dataSetIds = _db.ApplicationDataSets.Where(x => x.ApplicationId == appId).Select(x => x.DataSetId)
				.Distinct();

			// Returned untracked, so changes to these entities are not saved by this context.
			var dsets = await _db.DataSets.AsNoTracking().Where(x => dataSetIds.Contains(x.Id))
				.Include(i => i.DataSource).ToArrayAsync();

			return dsets;
		}

		#endregion

		#region Методы для маппинга типов

		/// <summary>
		/// Возвращает строку с названием типа объединения датасетов
		/// </summary>
		private static string GetJoinLabelString(DataSetJoinType? joinType)
		{
			// Null and unknown values fall back to plain JOIN.
			return joinType switch
			{
				null => "JOIN",
				DataSetJoinType.RightJoin => "RIGHT JOIN",
				DataSetJoinType.LeftJoin => "LEFT JOIN",
				DataSetJoinType.InnerJoin => "INNER JOIN",
				DataSetJoinType.FullJoin => "FULL JOIN",
				_ => "JOIN"
			};
		}

		/// <summary>
		/// Возвращает строку с названием типа объединения выборок
		/// </summary>
		private static string GetUnionLabelString(UnionType? unionType)
		{
			// Null and unknown values fall back to plain UNION, which removes duplicates, unlike
			// UNION ALL.
			return unionType switch
			{
				null => "UNION",
				UnionType.UnionAll => "UNION ALL",
				UnionType.Union => "UNION",
				_ => "UNION"
			};
		}

		#endregion

		#region Название датасета

		/// <summary>
		/// Адаптация возвращаемых данных к клиенту
		/// </summary>
		public async Task<OperationResult<DataSetNamingResolutionDto>> EvaluateNameAsync(string desiredName,
			CancellationToken cToken = default)
		{
			var client = _dataHandlerFactories.ActiveCreateAiClient();

			var dataSetNameResolution =
				await client.ResolveConsideringPurposeAsync<DataWarehouseResolution>(desiredName, cToken);

			// A failed resolution becomes Conflict with no body. The client's error details are
			// not passed on.
			return dataSetNameResolution.IsSucceeded
				? OperationResult.Success(dataSetNameResolution.ConvertToDatasetResolutionDto())
				: OperationResult.Conflict<DataSetNamingResolutionDto>();
		}

		#endregion
	}
}
