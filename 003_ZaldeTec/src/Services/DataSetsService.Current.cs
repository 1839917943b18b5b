// DataSetsService.Current.cs: the current members of DataSetsService that stood only in pieces kept
// out as another code line (DataSetsService.2.cs, .2.2.cs, .4.cs, .7.cs, .8.cs; see the kept-out
// lines of ZaldeTec.csproj), copied here as they stand so that the class builds from
// DataSetsService.cs, .3.cs, .5.cs and this file:
// - from .2.cs: GetDataSetsInTransferOrder, LoadPropertiesAsync, GetCreationRestrictionOrDefaultAsync,
//   StartEtlTransferReturnIdAsync, LoadDataSetToDwhAsync, GetDataSetsByApplicationAsync;
// - from .2.2.cs: GetReplaceDataSetsAsync, StartEtlTransferAsync(EtlTable, ...), IsFieldUnionField,
//   BulkDeleteDataSetsAsync;
// - from .4.cs: ChangeDataSetAsync (there UpdateDataSetAsync, with an unused clientTime);
// - from .7.cs: DeleteDataSetAsync, DeleteDataSetNoAccessCheckAsync, EvaluateNameAsync (there
//   FilterExistingOrGenerateAvailableDataSetTitleWordsAsync);
// - from .8.cs: GetAdminDataSetRelatedAsync (there GetAdminDataSetAsync), GetDataSetImportPreviewAsync
//   (there GetDataSetPreviewAsync).
// CreateDataSetInnerAsync, UpdateDataSetFieldsAsync and the two accessibility checks stood in no
// current piece and are written here from their callers.
using System.Security.Claims;
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.WordAdvisors.Helpers;
using Hangfire;
using Hangfire.Storage;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Responses.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.DTOs.WordResolutionsDTOs;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService : IDataSetsService
    {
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
                return Task.FromResult<DatasetCreationRestriction?>(DatasetCreationRestriction.OnlyDataTransfer);
            }

            // Выполняет запрос для получения источника данных по его id
            return _dataSourceRepository.GetRestrictionByIdAsync(dataSetInput.DataSourceId, cToken);
        }


        /// <summary>
        /// Stores a new data set with its fields, parameters and transformations in one transaction,
        /// then starts its first transfer when etlTransferStart is set (never for a direct data set).
        /// userId is the acting user (transfer, audit); ownerId owns the data set. A data set already
        /// saved (a sub-dataset made by ISubDatasetsService) is kept, and only its missing fields and
        /// parameters are added.
        /// </summary>
        private async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetInnerAsync(
            string userId, string ownerId, DataSet dataSet, Dictionary<string, string>? dataSetParams,
            List<DataSetField>? dataSetFields, List<DataSetTransformation>? transformations, bool etlTransferStart,
            bool forceTransferStart, CancellationToken cancellationToken)
        {
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                dataSet.OwnerId = ownerId;
                if (dataSet.Id == 0)
                {
                    await _db.DataSets.AddAsync(dataSet, cancellationToken);
                }
                // Saved first so that the children below get the data set Id.
                await _db.SaveChangesAsync(cancellationToken);

                foreach (var field in (dataSetFields ?? new List<DataSetField>()).Where(f => f.Id == 0))
                {
                    field.EtlTableId = dataSet.Id;
                    await _db.DataSetFields.AddAsync(field, cancellationToken);
                }

                var existingParameterNames = await _db.DataSetParameters
                    .Where(p => p.EtlTableId == dataSet.Id).Select(p => p.Name).ToListAsync(cancellationToken);
                foreach (var (name, value) in (dataSetParams ?? new Dictionary<string, string>())
                             .Where(p => !existingParameterNames.Contains(p.Key)))
                {
                    await _db.DataSetParameters.AddAsync(
                        new DataSetParameter { EtlTableId = dataSet.Id, Name = name, Value = value }, cancellationToken);
                }

                foreach (var transformation in transformations ?? new List<DataSetTransformation>())
                {
                    transformation.EtlTableId = dataSet.Id;
                    transformation.OwnerId ??= userId;
                    transformation.TimeStamp = DateTime.UtcNow;
                    await _db.DataSetTransformations.AddAsync(transformation, cancellationToken);
                }

                await _db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync(cancellationToken);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", dataSet.Name,
                    operationObjectId: 0, operationResult: "Failed", message: ex.Message);
                return OperationResult.Error<CreateDataSetResponse>(ex);
            }

            // The transfer is queued only after the commit, so the job finds the stored data set.
            if (etlTransferStart && !dataSet.IsDirect)
            {
                await StartEtlTransferAsync(dataSet, userId, await _usersService.GetUserName(userId),
                    forceTransferStart, cancellationToken);
            }

            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", dataSet.Name,
                dataSet.Id, "Success", $"Created dataset: {dataSet.Name} (ID: {dataSet.Id})");

            return OperationResult.Success(new CreateDataSetResponse { Id = dataSet.Id });
        }

        /// <summary>
        /// Checks operationType on the given data sets for userId; with checkAssociatedDataSets, the
        /// data sets their transformations join or union (TargetDataSetId), followed transitively,
        /// must be readable too. The message names the data sets that are not accessible.
        /// </summary>
        public async Task<ResourceAccessibilityCheckResult> CheckDataSetAccessibilityAsync(
            IEnumerable<int> dataSetIds,
            AllowOperationType operationType,
            string userId,
            bool checkAssociatedDataSets,
            CancellationToken cToken = default)
        {
            var ids = dataSetIds.Distinct().ToList();
            var inaccessible = await _accessCheckerFacade.GetInaccessibleResourceIdsAsync<DataSet, int>(
                ids, operationType, userId, cToken);

            if (inaccessible.Count == 0 && checkAssociatedDataSets)
            {
                var associated = await GetAssociatedDataSetIdsAsync(ids, cToken);
                inaccessible = await _accessCheckerFacade.GetInaccessibleResourceIdsAsync<DataSet, int>(
                    associated, AllowOperationType.Read, userId, cToken);
            }

            return await ToAccessibilityCheckResultAsync(inaccessible, cToken);
        }

        /// <summary>
        /// The transformable data set must be updatable by userId and the transforming (joined or
        /// united) data sets readable; checkAssociatedDataSets extends the read check to the data
        /// sets the transforming ones depend on.
        /// </summary>
        public async Task<ResourceAccessibilityCheckResult> CheckJoinAndUnionDataSetAccessibilityAsync(
            int transformableDataSetId,
            IEnumerable<int> transformingDataSetIds,
            string userId,
            bool checkAssociatedDataSets,
            CancellationToken cToken = default)
        {
            var transformableResult = await CheckDataSetAccessibilityAsync(new[] { transformableDataSetId },
                AllowOperationType.Update, userId, false, cToken);
            if (!transformableResult.Accessible)
            {
                return transformableResult;
            }

            return await CheckDataSetAccessibilityAsync(transformingDataSetIds, AllowOperationType.Read, userId,
                checkAssociatedDataSets, cToken);
        }

        /// <summary>
        /// The ids of the data sets the transformations of the given data sets target, followed
        /// transitively; the given ids themselves are not included.
        /// </summary>
        private async Task<List<int>> GetAssociatedDataSetIdsAsync(IReadOnlyCollection<int> dataSetIds, CancellationToken cToken)
        {
            var seen = new HashSet<int>(dataSetIds);
            var associated = new List<int>();
            var frontier = dataSetIds.ToList();
            while (frontier.Count > 0)
            {
                var transformations = await _db.DataSetTransformations
                    .Where(t => frontier.Contains(t.EtlTableId)).ToListAsync(cToken);
                frontier = transformations
                    .Select(t => t.TransformationTyped?.TargetDataSetId)
                    .Where(id => id.HasValue && seen.Add(id.Value))
                    .Select(id => id!.Value)
                    .ToList();
                associated.AddRange(frontier);
            }

            return associated;
        }

        private async Task<ResourceAccessibilityCheckResult> ToAccessibilityCheckResultAsync(
            List<int> inaccessibleIds, CancellationToken cToken)
        {
            if (inaccessibleIds.Count == 0)
            {
                return new ResourceAccessibilityCheckResult(true, string.Empty);
            }

            var names = await _db.DataSets.Where(d => inaccessibleIds.Contains(d.Id))
                .Select(d => d.Name).ToListAsync(cToken);
            return new ResourceAccessibilityCheckResult(false,
                $"{_localizer["AccessDenied"]}: {string.Join(", ", names)}");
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
                        .Where(i => i.EtlTableId == dataSet.Id && i.Status == DataTransferJobStatus.InProgress)
                        .OrderByDescending(i => i.DateStart).FirstOrDefaultAsync(cancellationToken);

                    if (lastJobInfo is not null)
                    {
                        lastJobInfo.Status = DataTransferJobStatus.CanceledByUser;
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
                        .Where(i => i.EtlTableId == dataSet.Id && i.Status == DataTransferJobStatus.InProgress)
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
                Status = DataTransferJobStatus.InProgress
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

                        return await StartEtlTransferReturnIdAsync(dataSet, user.FindFirstValue(ClaimTypes.NameIdentifier)!,
                user.Identity!.Name!, forceReload, cToken);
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


        /// <summary>
        /// Reports whether the desired name exists. Suggestions are generated only when it does, so
        /// titles stay null for a free name. Exceptions come back as an error result instead of
        /// being thrown.
        /// </summary>
        public async Task<OperationResult<DataSetNamingResolutionDto>> EvaluateNameAsync(string desiredName, CancellationToken cToken = default)
        {
            try
            {
                const byte maxDigitsCountToAppendNumber = 0;
                const byte numbersArrayRepetitionCount = 10;
                const bool generateSynonyms = false;
                const int takeSynonyms = 2;
                string[] availableDataWordTitles = null;

                var exists = await _repository.ExistsByNameAsync(desiredName, cToken);

                if (exists)
                {
                    var userName = _usersService.GetCurrentUserName();
                    // The base word is recovered using the current user's mask patterns. Fresh
                    // masks are then generated from it, so all candidates share one base.
                    _wordAdvisor.TryUnmaskOriginalWord(
                        new(desiredName, WordMasksHelper.GetBaseRegexMasksPatterns(userName)),
                        out var unmaskedWord);

                    var generatedMasks = WordMasksHelper.GenerateBaseMasksByWord(unmaskedWord, userName);
                    
                    var sourceWithAdditionalNumbersOptions
                        = new SeriesOfWordsWithAdditionalNumbersOptionsDto(
                            [unmaskedWord, .. generatedMasks],
                            maxDigitsCountToAppendNumber,
                            numbersArrayRepetitionCount
                            );
                    IReadOnlyDictionary<string, bool> existsWordsSeries;
                    var series = _wordAdvisor.GenerateSeriesOfWordsWithAdditionalNumbers(
                        sourceWithAdditionalNumbersOptions);

                    // Candidates from every series are flattened into one set so a single query
                    // checks them all. Duplicates across series collapse.
                    existsWordsSeries = await _repository.ExistsByNamesAsync(series.SelectMany(c => c).ToHashSet(), cToken);

                    availableDataWordTitles = _wordAdvisor.FilterAvailableWords(series,existsWordsSeries);

                    if (generateSynonyms) 
                    {
                        var seriesOfWordsWithSynonyms = _synonymGenerator.Generate(unmaskedWord);
                        existsWordsSeries = await _repository.ExistsByNamesAsync(
                            seriesOfWordsWithSynonyms, cToken);

                        // Only names not already taken are kept, at most takeSynonyms (2) of them,
                        // and they are appended after the numbered suggestions.
                        var availableWordsSeries = existsWordsSeries
                            .Where(n => !n.Value)
                            .Select(n => n.Key).Take(takeSynonyms);
                        if (availableWordsSeries is not null && availableWordsSeries.Any())
                        {
                            var tempTitlesArray = new List<string>();
                            tempTitlesArray.AddRange(availableDataWordTitles);
                            tempTitlesArray.AddRange(availableWordsSeries);
                            availableDataWordTitles = tempTitlesArray.ToArray();
                        }
                    }
                }

                return OperationResult.Success(new DataSetNamingResolutionDto(exists, availableDataWordTitles));
            }
            catch (Exception ex)
            {
                return OperationResult.Error<DataSetNamingResolutionDto>(ex);
            }
        }

        /// <summary>
        /// Получить предпросмотр набора данных.
        /// </summary>
        /// <param name="dataSetId">Идентификатор набора данных.</param>
        /// <param name="cToken">Токен отмены.</param>
        public async Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetImportPreviewAsync(
            int dataSetId,
            CancellationToken cToken = default)
        {
            try
            {
                // Split query, so that Fields and Parameters are loaded in separate queries and not
                // multiplied into one joined result set.
                var ds = await _db.DataSets
                    .AsSplitQuery()
                    .Include(d => d.DataSource)
                    .Include(d => d.Fields)
                    .Include(d => d.Parameters)
                    .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);

                if (ds is null)
                    return OperationResult.NotFound<DataSetPreviewResponseModel>();

                // Calendar data sets are refreshed before the preview is built, so that the preview
                // reads current calendar rows.
                if (ds.Type == EtlTableType.Calendar)
                    await _calendarDataSetsService.RefreshCalendarAsync(ds.Id, false, cToken);

                var queryData = await _queryDataService.GetModelTablePreviewQueryDataAsync(ds, new(), Array.Empty<string>(),
                    cToken);

                var previewColumns = new List<ColumnPreviewResponseModel>();
                // Column order here fixes the order used when reading row values below.
                previewColumns.AddRange(queryData.FieldData.Select(f => new ColumnPreviewResponseModel((int)f.DataType, f.ColumnAlias)));
                var columns = previewColumns.ToArray();
                var columnCount = columns.Length;
                var columnNames = columns.Select(c => c.Column).ToArray();

                var tableRows = new List<Dictionary<string, string>>();
                
                // The preview holds at most ten rows. Each row value is read by column position, so
                // row.Value must list values in FieldData order with at least columnCount entries.
                foreach (var row in queryData.QueryResult.Take(10))
                {
                    var dict = new Dictionary<string, string>(columnCount);
                    for (var i = 0; i < columnCount; i++)
                        dict.Add(columnNames[i], row.Value[i]);

                    tableRows.Add(dict);
                }

                return OperationResult.Success(new DataSetPreviewResponseModel(columns, tableRows));
            }
            catch (ClickHouse.Client.ClickHouseServerException ex)
            {
                // A ClickHouse server error is reported to the caller as the data set not being loaded
                // into the warehouse. This catch must stay above the general one.
                _logger.LogError(ex, "Ошибка при получении предпросмотра набора данных с Id {Id}", dataSetId);
                return OperationResult.Error<DataSetPreviewResponseModel>(
                    new DataSetIsNotLoadedException(_sharedLocalizer["DataSetIsNotLoadedIntoDataWarehouse"], ex));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при получении предпросмотра набора данных с Id {Id}", dataSetId);
                return OperationResult.Error<DataSetPreviewResponseModel>(ex);
            }
        }

        /// <summary>
        /// Получить список источников для замещения.
        /// </summary>
        /// <param name="appId">Id приложения на котором проверяется доступ.</param>
        /// <param name="user">Id пользователя, от имени которого запрошены источники.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns></returns>
        [Obsolete("Использовать ModelService.GetDataSetsForReplaceAsync. Удалить после замены внешнего API на POST model/[appId]/replaced-datasets/list.")]
        public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetReplaceDataSetsAsync(Guid appId, ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>("Данный метод сточас не работает в рамках активного проекта");
        }

        /// <summary>
        /// Запустить задачу по переносу данных для таблицы
        /// </summary>
        /// <param name="etlTable">Таблица для переноса</param>
        /// <param name="userId">Id создателя задачи на перенос данных</param>
        /// <param name="userName">Логин создателя задачи на перенос данных</param>
        /// <param name="forceTransferStart">Необходимо ли отменить текущии и поставить новую задачу в очередь</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <exception cref="InvalidOperationException">Передача данных уже выполняется</exception>
        /// <returns></returns>
        public async Task StartEtlTransferAsync(EtlTable etlTable, string userId, string userName, bool forceTransferStart, CancellationToken cancellationToken)
        {
            var jobId = $"etl_loader_dataSet_{etlTable.Id}";

            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            var processingJobs = monitoringApi.ProcessingJobs(0, int.MaxValue)
                .Where(j => j.Value.Job?.Method.Name == nameof(StartEtlTransferAsync)
                    && (int)j.Value.Job.Args[0] == etlTable.Id).ToList();
            
            if (_backgroundProcessing.GetJobState(jobId) == "Processing" || processingJobs.Any())
            {
                if (forceTransferStart)
                {
                    using var hfConnection = JobStorage.Current.GetConnection();
                    
                    var recurringJob = hfConnection.GetRecurringJobs()?.Find(j => j.Id == jobId);
                    
                    if (recurringJob != null && !string.IsNullOrEmpty(recurringJob.LastJobId))
                    {
                        _backgroundProcessing.Delete(recurringJob.LastJobId);
                    }
                    
                    // if for some reasone there are multiple processing jobs
                    // get all of them cancel them
                    foreach (var processingJob in processingJobs)
                    {
                        _backgroundProcessing.Delete(processingJob.Key);
                    }
                    
                    // get Job record with InProgress status and set it to be canceled by user status
                    var transferJobInfo = await _db.DataTransferJobInfos
                        .Where(i => i.EtlTableId == etlTable.Id && i.Status == DataTransferJobStatus.InProgress)
                        .OrderByDescending(i => i.DateStart)
                        .FirstOrDefaultAsync(cancellationToken: cancellationToken);
                    
                    if (transferJobInfo != null)
                    {
                        transferJobInfo.Status = DataTransferJobStatus.CanceledByUser;
                        transferJobInfo.DateEnd = DateTime.UtcNow;
                        transferJobInfo.Comment = $"Canceled by user '{userName}'";
                        
                        _db.Update(transferJobInfo);
                        await _db.SaveChangesAsync(cancellationToken);
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }

            _backgroundProcessing.Enqueue(() => StartEtlTransferAsync(etlTable.Id, userId, false, true, cancellationToken));
        }

        internal static bool IsFieldUnionField(string? columnName)
        {
            return columnName?.Contains("union_field", StringComparison.InvariantCultureIgnoreCase) is true;
        }

        /// <summary>
        /// Удалить таблицы по датасорсу
        /// </summary>
        /// <param name="dataSetIds"></param>
        /// <param name="needAudit"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        public async Task<IOperationResult> BulkDeleteDataSetsAsync(int[] dataSetIds, 
            bool needAudit = true, CancellationToken cToken = default)
        {
            try
            {
                // Get From DB
                var dataSetList = await _db.DataSets
                    .Include(s => s.Fields)
                    .Include(s => s.DataTransferJobInfos)
                        .ThenInclude(d => d.DataTransferLogs)
                    .Where(ds => dataSetIds.Contains(ds.Id))
                    .ToListAsync(cancellationToken: cToken);
                
                if (dataSetList.Count == 0)
                {
                    return OperationResult.NotFound(_localizer["DataSetIsNotFound"].ToString());
                }
                
                // Check access
                var existAccess = await _accessCheckerFacade.CheckAllAccessResourcesAsync<DataSet, int>(dataSetList, AllowOperationType.Delete,
                    cToken);
                
                if (!existAccess)
                {
                    return OperationResult.AccessDenied();
                } 
                
                // удаление DataSet-ов
                foreach (var dataSet in dataSetList)
                {
                    await DeleteDataSetNoAccessCheckAsync(dataSet, needAudit, cToken);
                }

                return OperationResult.Success();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while deleting DataSets");
                return OperationResult.Error<string>(e);
            }
        }

        public async Task<IOperationResult> DeleteDataSetAsync(int datasetId, bool needAudit = true, CancellationToken cToken = default)
        {
            var dataset = await _db.DataSets
                .Include(s => s.Fields)
                .FirstOrDefaultAsync(f => f.Id == datasetId, cToken);

            if (dataset == null)
            {
                if (needAudit)
                {
                    // A missing dataset is audited with a null name and id 0.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", null, 0,
                        "Failed", "DataSet is not found");
                }
                return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"]));
            }

            // The name and id are captured before deletion so the audit record can still carry
            // them.
            var datasetName = dataset.Name;
            var datasetEtlTableId = dataset.Id;
            // A true result means deletion is allowed. The access-denied audit is written only
            // when it is false.
            if (await _accessCheckerFacade.CheckAsync<DataSet, int>(dataset, AllowOperationType.Delete, cToken))
            {
                return await DeleteDataSetNoAccessCheckAsync(dataset, needAudit, cToken);
            }

            if (needAudit)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet",
                    datasetName,
                    datasetEtlTableId, "Failed", "AccessDenied");
            }
            return OperationResult.AccessDenied();
        }

        /// <summary>
        /// Performs no access check, so the caller decides whether deletion is allowed. Throws
        /// ArgumentNullException for a null dataset.
        /// </summary>
        public async Task<IOperationResult> DeleteDataSetNoAccessCheckAsync(DataSet targetDataSet, bool needAudit, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(targetDataSet, nameof(targetDataSet));

            var datasetName = targetDataSet.Name;
            var etlTableId = targetDataSet.Id;

            // The caller must already have loaded Fields, as DeleteDataSetAsync does with Include,
            // so that filters are removed for every field.
            var fieldsIds = targetDataSet.Fields.Select(f => f.Id).ToArray();
            var appsIds = await _db.ApplicationDataSets.Where(s => s.DataSetId == targetDataSet.Id)
                .Select(s => s.ApplicationId).ToArrayAsync(cToken);

            // Filters for this dataset's fields are removed in each linked application. With no
            // linked applications there are no calls.
            foreach (var appId in appsIds)
            {
                await _filterService.RemoveFiltersAsync(appId, fieldsIds);
            }

            if (needAudit)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet",
                    datasetName, etlTableId, "Success", "Dataset was deleted");
            }

            var affectedDataSetLoadSchedulers = await _db.DataSetLoadSchedulers
                .Where(scheduler => scheduler.EtlTableId == targetDataSet.Id)
                .ToArrayAsync(cToken);

            if (affectedDataSetLoadSchedulers.Length > 0)
            {
                _db.DataSetLoadSchedulers.RemoveRange(affectedDataSetLoadSchedulers);
            }

            var handler = _dataHandlersService.GetDefaultStorableHandler();

            // Any exception from deleting the warehouse storage is discarded, so schedulers and
            // the dataset record are still removed.
            try
            {
                await handler.DeleteDataWarehouseEtlTableStorageAsync(targetDataSet, cToken);
            }
            catch (Exception)
            {
            }

            // Sub-datasets are removed through the sub-dataset service; every other
            // type is removed directly from the context. Both paths are committed by the single
            // SaveChangesAsync below.
            switch (targetDataSet.Type)
            {
                case EtlTableType.SubDataset:
                    await _subDatasetsService.RemoveSubDatasetAsync(targetDataSet.Id, cToken);
                    break;
                default:
                    _db.DataSets.Remove(targetDataSet);
                    break;
            }

            // This one save commits both the scheduler removal and the direct dataset removal.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }

        public async Task<IOperationResult<AdminDataSetRelatedDto>> GetAdminDataSetRelatedAsync(
            int dataSetId)
        {
            // Non-positive ids are rejected as an error, not as not-found, before the database is
            // queried.
            if (dataSetId <= 0)
                return OperationResult.Error<AdminDataSetRelatedDto>(new ArgumentNullException(nameof(dataSetId)));

            // Read-only lookup. The included DataSource and DataTransferJobInfos are loaded so the
            // mapper can fill the admin DTO from them.
            var dto = await _db.DataSets
                .AsNoTracking()
                .Include(p => p.DataSource)
                .Include(p => p.DataTransferJobInfos)
                .FirstOrDefaultAsync(f => f.Id == dataSetId);

            if (dto == null) 
                return OperationResult.NotFound<AdminDataSetRelatedDto>();

            var adminDto = _mapper.Map<AdminDataSetRelatedDto>(dto);

            // OwnerName stays null when no user exists for OwnerId.
            adminDto.OwnerName = (await _usersService.GetUserByIdAsync(dto.OwnerId))?.UserName;
        
            adminDto.ConnectedResources =
                await _relatedEntitiesService.GetConnectedResourcesAsync(dataSetId, ResourceType.DataSet);

            return OperationResult.Success(adminDto);
        }

        public async Task<IOperationResult> ChangeDataSetAsync(DataSetViewModel dataSetInput, int id,
            ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            if (dataSetInput.Fields == null || !dataSetInput.Fields.Any())
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "DataSet fields are empty");
                return OperationResult.Error<int>(new Exception(_localizer["DataSetFieldsAreEmpty"].ToString()));
            }
            // The source is taken from the input and may differ from the dataset's current source.
            var dataSource = await _db.DataSources.FirstOrDefaultAsync(f => f.Id == dataSetInput.DataSourceId, cancellationToken);

            if (dataSource == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "Data connection is not found");
                return OperationResult.Error(new Exception(_localizer["DataSourceIsNotFound"].ToString()));
            }

            var userId = await _usersService.GetCurrentUserIdAsync(default);

            var dataSet = await _db.DataSets.Include(i => i.DataSource).FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
            if (dataSet == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "DataSet is not found");
                return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"].ToString()));
            }

            // Access is checked against the stored dataset, before any of the input is applied.
            if (!await _accessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Update, dataSet, cancellationToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "AccessDenied");
                return OperationResult.AccessDenied();
            }

            // The clash check runs only on a rename, so the dataset's own name never counts as a
            // clash.
            if (dataSet.Name != dataSetInput.Name && await _db.DataSets.AnyAsync(x => x.Name == dataSetInput.Name, cancellationToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "DataSet with same name already exists");
                return OperationResult.Error(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"].ToString()));
            }

            // For sources of the system warehouse category, schema names reserved for shadow or
            // section access tables are refused with an exception instead of an error result.
            if (dataSource.Category == DataSourceCategory.DWH && dataSetInput.Params.TryGetValue("SchemaName", out string? schemaName) &&
                (DwhSchemaHelper.CheckSchemaNameForStoringShadowTables(schemaName) || DwhSchemaHelper.CheckSchemaNameForSectionAccessTables(schemaName)))
            {
                throw new InvalidOperationException($"Cannot use a scheme with this name.");
            }

            if (dataSetInput.IsDirect && _directModeValidator.IsDirectModeForbidden(dataSource.DataSourceType))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, 0, "Failed", "Direct mode is not supported for this data source type");
                return _directModeValidator.GetExeptionOperationResult(dataSource.DataSourceType);
            }

            // The requested mode must match the creation restriction of the dataset's current
            // source.
            if (!_directModeValidator.IsDataSetModeCompatible(dataSet.DataSource.DatasetCreationRestrictionType, dataSetInput.IsDirect))
            {
                return OperationResult.Error(new Exception(_dataSetLocalizer["DataSourceRestrictionAndValueIsDirectInonsistent"]));
            }
            var fieldsNames = dataSetInput.Fields.Select(x => x.ColumnAlias).ToArray();
            // Aliases must be unique. ["a", "b", "a"] gives 3 fields but 2 distinct aliases and is
            // rejected.
            if (dataSetInput.Fields.Length != fieldsNames.Distinct().Count())
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "Fields alias must be unique");
                return OperationResult.Error(new Exception(_dataSetLocalizer["FieldsAliasMustBeUnique"].ToString()));
            }

            int? applicationId = null;
            if (dataSetInput.ApplicationId != null)
            {
                var existingApplicationInputWithDataConnections = await _db.Applications
                    .Where(application => application.ExternalId == dataSetInput.ApplicationId.Value)
                    .Select(application => new
                    {
                        Application = application,
                        HasDataSet = application.ApplicationDataSets.Any(link => link.DataSetId == dataSet.Id),
                        HasDataSource = application.ApplicationDataSources.Any(link => link.DataSourceId == dataSource.Id)
                    })
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingApplicationInputWithDataConnections == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "Application is not found");
                    return OperationResult.Error(new Exception(_localizer["ApplicationIsNotFound"].ToString()));
                }
                var application = existingApplicationInputWithDataConnections.Application;
                applicationId = application.Id;

                // An application with DatasourceId 0 gets the DWH or this source, whichever the
                // dataset uses.
                if (application.DatasourceId == 0)
                {
                    application.DatasourceId = _dwhService.UseDwh(dataSet) ? (await _dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id : dataSource.Id;
                    _db.Applications.Update(application);
                }
                else if (application.DatasourceId != dataSource.Id)
                {
                    if (_dwhService.UseDwh(dataSet))
                        application.DatasourceId = (await _dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id;
                    else
                    {
                        application.DatasourceId = dataSource.Id;
                        _db.Applications.Update(application);
                    }
                }

                // Links the dataset to the requested application once. An existing link is left as
                // is.
                if (!existingApplicationInputWithDataConnections.HasDataSet)
                {
                    var applicationDataSet = new ApplicationDataSet()
                    {
                        ApplicationId = application.Id,
                        DataSetId = dataSet.Id
                    };
                    await _db.AddAsync(applicationDataSet, cancellationToken);
                }

                // The source link is added here only when the dataset stays on its source. When it
                // moves, the block below links every application to the target.
                if (!existingApplicationInputWithDataConnections.HasDataSource && dataSet.DataSourceId == dataSource.Id)
                {
                    await _db.ApplicationDataSources.AddAsync(new ApplicationDataSource() { ApplicationId = application.Id, DataSourceId = dataSource.Id }, cancellationToken);
                }
            }

            // Read without tracking from stored links only, so a link added above and not yet
            // saved is missing here. The line below adds the requested application for that
            // reason.
            var appIdList = await _db.ApplicationDataSets.AsNoTracking().Where(applicationDataSet => applicationDataSet.DataSetId == id).Select(applicationDataSet => applicationDataSet.ApplicationId).ToListAsync(cancellationToken);

            if (applicationId.HasValue && !appIdList.Contains(applicationId.Value)) appIdList.Add(applicationId.Value);
            
            if (dataSet.DataSourceId != dataSource.Id)
            {
                // The target source's restriction must accept the dataset's mode. The check above
                // covered only the current source.
                if (!_directModeValidator.IsDataSetModeCompatible(dataSource.DatasetCreationRestrictionType, dataSetInput.IsDirect))
                {
                    return OperationResult.Error(new Exception(_dataSetLocalizer["TargetDataSourceRestrictionAndDataSetTypeInonsistent"]));
                }

                var dwhDataSourceId = (await _dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id;
                var applications = await _db.Applications.Where(app => appIdList.Contains(app.Id)).ToListAsync(cancellationToken);

                // Applications that still need the DWH because of some other dataset: a non-direct
                // one, or a direct one on the warehouse source itself (DWH category, ReadAndWrite access). The dataset being
                // updated is left out.
                var appIdsUsingDwh = await _db.ApplicationDataSets
                    .Include(l => l.DataSet.DataSource)
                    .Where(l => appIdList.Contains(l.ApplicationId)
                                && l.DataSetId != dataSet.Id
                                && (!l.DataSet.IsDirect
                                    || (l.DataSet.DataSource.Category == DataSourceCategory.DWH
                                        && l.DataSet.DataSource.AccessDataType == AccessDataType.ReadAndWrite)))
                    .Select(l => l.ApplicationId)
                    .Distinct()
                    .ToListAsync(cancellationToken);
                var appIdsUsingDwhSet = new HashSet<int>();
                foreach (var appId in appIdsUsingDwh)
                {
                    appIdsUsingDwhSet.Add(appId);
                }

                // An application points at the target source only if this dataset stays direct and
                // no other dataset of it needs the DWH. Otherwise it points at the DWH.
                foreach (var app in applications)
                {
                    var usesDwh = appIdsUsingDwhSet.Contains(app.Id);
                    if (dataSetInput.IsDirect && !usesDwh)
                    {
                        // No other dataset of the application needs the DWH, so it can point at the target source
                        app.DatasourceId = dataSource.Id;
                        app.DateModified = DateTime.UtcNow;
                    }
                    else if (app.DatasourceId != dwhDataSourceId)
                    {
                        app.DatasourceId = dwhDataSourceId;
                        app.DateModified = DateTime.UtcNow;
                    }
                }
                // Only links to the old or the new source matter for the move.
                var existingLinks = await _db.ApplicationDataSources
                                                            .Where(link => appIdList.Contains(link.ApplicationId)
                                                            && (link.DataSourceId == dataSet.DataSourceId
                                                                || link.DataSourceId == dataSource.Id)).ToListAsync(cancellationToken);

                var existingAppIdsWithTargetDataSource = existingLinks
                                                    .Where(l => l.DataSourceId == dataSource.Id)
                                                    .Select(l => l.ApplicationId)
                                                    .ToHashSet();

                // Every linked application gets a link to the target source unless it has one. For
                // applications {1, 2, 3} where only 2 is already linked, links are added for 1 and
                // 3.
                var newLinks = appIdList
                        .Where(appId => !existingAppIdsWithTargetDataSource.Contains(appId))
                        .Select(appId => new ApplicationDataSource
                        {
                            ApplicationId = appId,
                            DataSourceId = dataSource.Id
                        })
                        .ToList();
                if (newLinks.Count > 0)
                {
                    await _db.ApplicationDataSources.AddRangeAsync(newLinks, cancellationToken);
                }

                var otherDataSetLinks = await _db.ApplicationDataSets
                    .Where(link => link.DataSetId != dataSet.Id
                                   && appIdList.Contains(link.ApplicationId))
                    .Include(link => link.DataSet)
                    .ToListAsync(cancellationToken);

                // Applications that keep the old source through another dataset. Their old-source
                // link has to stay.
                var usedAppIdsViaOtherDataSets = otherDataSetLinks
                    .Where(link => link.DataSet.DataSourceId == dataSet.DataSourceId)
                    .Select(link => link.ApplicationId)
                    .ToHashSet();

                // For example, if app 1 has another dataset on the old source and app 3 does not,
                // only app 3 loses its old-source link.
                var linksToDelete = existingLinks
                    .Where(l =>
                        l.DataSourceId == dataSet.DataSourceId
                        && !usedAppIdsViaOtherDataSets.Contains(l.ApplicationId)
                    )
                    .ToList();

                if (linksToDelete.Count > 0)
                {
                    _db.ApplicationDataSources.RemoveRange(linksToDelete);
                }
                // Saves everything tracked so far, including the application edits above, before
                // the dataset row itself changes.
                await _db.SaveChangesAsync(cancellationToken);
            }

            var originalDataSetName = dataSet.Name;
            // Must be read before DataSourceId is overwritten below. The move block above leaves
            // dataSet.DataSourceId at the old value, so this is true exactly when that block ran.
            var dataSourceChanged = dataSet.DataSourceId != dataSetInput.DataSourceId;

            dataSet.Name = dataSetInput.Name;
            dataSet.Description = dataSetInput.Description;
            dataSet.DataSourceId = dataSetInput.DataSourceId;
            dataSet.ModifiedBy = userId;
            dataSet.IsDirect = dataSetInput.IsDirect;

            _db.Update(dataSet);

            var dataHandler = _dataHandlersService.GetDataHandler(dataSource);
            var dataSetParameters = dataHandler.GetDataSetParameters();

            var parameters = await _db.DataSetParameters.Where(w => w.EtlTableId == id).ToArrayAsync(cancellationToken);

            foreach (var parameter in dataSetInput.Params)
            {
                // Keys the data handler does not declare are ignored and never stored.
                var parameterInDataHandler = dataSetParameters.FirstOrDefault(w => w.Name == parameter.Key);

                if (parameterInDataHandler != null)
                {
                    if (parameterInDataHandler.Required && string.IsNullOrEmpty(parameter.Value))
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "DataSet parameter is required");
                        return OperationResult.Error(new Exception(_localizer["DataSetParameterIsRequired", parameter.Key].ToString()));
                    }

                    var value = parameter.Value;
                    // Empty encrypted parameters are stored as given, without encryption.
                    if (parameterInDataHandler.IsEncrypted && !string.IsNullOrEmpty(parameter.Value))
                    {
                        value = _credentialsService.EncryptCredential(parameter.Value);
                    }

                    var dbParameter = parameters.FirstOrDefault(f => f.Name == parameter.Key);
                    if (dbParameter == null)
                    {
                        _db.DataSetParameters.Add(new DataSetParameter()
                        {
                            EtlTableId = id,
                            Name = parameter.Key,
                            Value = value
                        });
                    }
                    else
                    {
                        // A sub dataset's query cannot change. The comparison uses the value after
                        // encryption, the same form that is stored.
                        if (dataSet.Type == EtlTableType.SubDataset && dbParameter.Name == "QueryString" && dbParameter.Value != value) // Prohibit SQL code changes
                            return OperationResult.Error(new InvalidOperationException("Changing the sub dataset SQL query is prohibited."));

                        dbParameter.Value = value;
                        _db.Update(dbParameter);
                    }
                }
            }

            // The fields update needs the old name and whether the source changed, so both are
            // captured beforehand.
            var fieldsUpdateOperationResult = await UpdateDataSetFieldsAsync(dataSet, dataSetInput, dataSourceChanged,
                originalDataSetName, cancellationToken);

            if (fieldsUpdateOperationResult.Status == StatusOperation.Exception)
            {
                return fieldsUpdateOperationResult;
            }

            // Null keeps the stored transformations. Any list, even an empty one, replaces all of
            // them.
            if (dataSetInput.Transformations != null)
            {
                _db.DataSetTransformations.RemoveRange(_db.DataSetTransformations.Where(x => x.EtlTableId == id));

                var transformations = _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations);
                foreach (var transformation in transformations)
                {
                    transformation.EtlTableId = id;
                    transformation.OwnerId = userId;
                }

                _db.DataSetTransformations.AddRange(transformations);
            }

            // The success record is written before the save.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Success", "Dataset was updated");
            await _db.SaveChangesAsync(cancellationToken);
            // The transfer starts only after everything is saved. An InvalidOperationException
            // from it is reported as a conflict.
            if (dataSetInput.EtlTransferStart)
            {
                try
                {
                    await StartEtlTransferAsync(dataSet, userId, user.Identity.Name, dataSetInput.ForceTransferStart, cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    return OperationResult.Conflict<int>(0);
                }
            }

            return OperationResult.Success();
        }

        /// <summary>
        /// Brings the stored fields of sourceDataSet in line with dataSetInput.Fields. With the same
        /// data source, stored fields missing from the input (by Id) are removed and the others are
        /// updated; with another data source (areDataSourcesDifferent) every stored field is
        /// replaced. Input fields not stored yet are added. Changes are left for the caller to save.
        /// oldDataSetName is the name before the update, for messages.
        /// </summary>
        public async Task<IOperationResult> UpdateDataSetFieldsAsync(DataSet sourceDataSet, DataSetViewModel dataSetInput,
            bool areDataSourcesDifferent, string oldDataSetName, CancellationToken cancellationToken = default)
        {
            try
            {
                var inputFields = dataSetInput.Fields ?? Array.Empty<DataSetFieldViewModel>();
                var storedFields = await _db.DataSetFields
                    .Where(f => f.EtlTableId == sourceDataSet.Id)
                    .ToListAsync(cancellationToken);

                var keptFields = new Dictionary<int, DataSetField>();
                foreach (var storedField in storedFields)
                {
                    var inputField = areDataSourcesDifferent ? null : inputFields.FirstOrDefault(f => f.Id == storedField.Id);
                    if (inputField is null)
                    {
                        _db.DataSetFields.Remove(storedField);
                        continue;
                    }

                    _mapper.Map(inputField, storedField);
                    storedField.Id = inputField.Id;
                    storedField.EtlTableId = sourceDataSet.Id;
                    keptFields[storedField.Id] = storedField;
                }

                foreach (var inputField in inputFields.Where(f => !keptFields.ContainsKey(f.Id)))
                {
                    var newField = _mapper.Map<DataSetField>(inputField);
                    newField.Id = 0;
                    newField.EtlTableId = sourceDataSet.Id;
                    await _db.DataSetFields.AddAsync(newField, cancellationToken);
                }

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fields of data set {DataSetId} ({OldName}) could not be updated", sourceDataSet.Id, oldDataSetName);
                return OperationResult.Error(ex);
            }
        }

    }
}
