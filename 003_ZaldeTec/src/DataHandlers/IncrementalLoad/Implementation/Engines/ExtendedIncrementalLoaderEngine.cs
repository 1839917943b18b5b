namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines
{
	/// <summary>
	/// Расширенный движок инкрементальной загрузки с дополнительной валидацией и обработкой исключений.
	/// Использует <see cref="BaseIncrementalLoaderEngine{T}"/>
	/// </summary>
	/// <typeparam name="T">
	/// Настройки загрузки инкрементальных данных/>
	/// </typeparam>
	internal abstract class ExtendedIncrementalLoaderEngine<T> : BaseIncrementalLoaderEngine<T> where T: IIncrementalCombineContext
	{
		/// <summary>
		/// Валидатор для поля инкрементальной загрузки датасета
		/// </summary>
		protected readonly IValidator<DataSetField> IncrementalFieldValidator;

		protected ExtendedIncrementalLoaderEngine(ZaldeTecDatabaseContext zaldeTecDatabase, IIncrementalSource incrementalSource, IIncrementalTarget incrementalTarget, 
			IEtlReloadingLogger reloadingLogger, IValidator<DataSetField> incrementalFieldValidator) : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger)
		{
			IncrementalFieldValidator = incrementalFieldValidator;
		}

		/// <summary>
		/// Подгрузить поле инкрементальной загрузки
		/// </summary>
		/// <param name="incrementalContext">Контекст инкрементальной загрузки</param>
		/// <param name="dataSet">Основной набор данных для получения поля инкрементальной загрузки</param>
		/// <param name="cToken">Токен отмены</param>
		/// <returns>DataSetField объект из АПИ</returns>
		/// <exception cref="IncrementalLoadingParametersException">Ошибка подгрузки сущности</exception>
		/// <exception cref="IncrementalLoadingParametersException">Ошибка валидации загружаемого поля signatureField</exception>
		private async Task<DataSetField> ValidateDataSetFieldAsync(IIncrementalCombineContext incrementalContext, DataSet dataSet, CancellationToken cToken = default)
		{
			// The field must belong to this dataset. An id from another dataset is reported as
			// deleted, the same as a missing one.
			DataSetField? dataSetField = await ZaldeTecDatabase.DataSetFields.FirstOrDefaultAsync(dsf => dsf.Id == incrementalContext.IncrementalFieldId && dsf.EtlTableId == dataSet.Id, cToken);
			
			if (dataSetField == null)
			{
				throw new IncrementalLoadingParametersException("Incremental field", $"Cannot find incremental field ({incrementalContext.IncrementalFieldId}) for dataset \"{dataSet.Name}\" ({dataSet.Id})")
				{
					ErrorContext = ActionTypeDataTransfer.IncrementalFieldDeleted
				};
			}

			// Attached before validation so the validator, and later the max-value query, can
			// reach the dataset and its DataSource.
			dataSetField.DataSet = dataSet;

			ValidationResult validationResult = await IncrementalFieldValidator.ValidateAsync(dataSetField, cToken);
			
			if (validationResult.IsValid == false)
			{
				// All validation messages are joined with newlines into a single exception.
				throw new IncrementalLoadingParametersException("Incremental field", string.Join("\n", validationResult.Errors))
				{
					ErrorContext = ActionTypeDataTransfer.InvalidIncrementalFieldType
				};
			}

			return dataSetField;
		}

		/// <inheritdoc />
		public override async Task ExecuteIncrementalTransferAsync(T incrementalContext, CancellationToken cToken = default)
		{
			// Step order matters. The max value must be post-processed before the source stream is
			// opened from it, and the order index is read before any new rows are written.
			DataSet dataSet = await ValidateDataSetAsync(incrementalContext, cToken);
			DataSetField dataSetField = await ValidateDataSetFieldAsync(incrementalContext, dataSet, cToken);
			
			// Получаем максимальное значение поля
			object? maxIncrementalValue = await IncrementalTarget.GetMaxIncrementalFieldValueAsync(dataSetField, cToken);

			// The offset engine shifts the max back here. The shifted value is both the source's
			// starting point and the MaxValue later used for replacement.
			maxIncrementalValue = PostProcessingMaxIncrementalValue(incrementalContext, dataSetField.DataType, maxIncrementalValue);

			ReloadingLogger.AddLog(ActionTypeDataTransfer.GetMaxIncrementalValue, $"Max incremental value: {((maxIncrementalValue is null or DBNull) ? "[NULL]" : maxIncrementalValue.ToString())}");

			var (maxOrderIndex, orderColumnName) = await IncrementalTarget.GetLastOrderIndexColumnIncrementalInfoAsync(dataSet, cToken);
			
			// Получаем инкрементальные данные
			(QueryResultStreaming incrementalQueryResult, QueryBuilder incrementalQuery) = await IncrementalSource.GetIncrementalStreamedDataAsync(dataSetField, maxIncrementalValue, cToken);
			ReloadingLogger.AddLog(ActionTypeDataTransfer.OpenedIncrementalSourceStream, $"Opened incremental source stream from datasource \"{dataSet.DataSource.Name}\"");

			// New rows are numbered from the highest stored index plus one; for example, a stored
			// max of 1000 means the first new row gets 1001. In offset mode, indexes of the
			// replaced rows are not reused.
			QueryResultStreaming orderedIncrementalData = incrementalQueryResult.CreateOrdered(orderColumnName, maxOrderIndex + 1);

			// The ordered stream is disposed after the append, whether it succeeds or throws.
			using (orderedIncrementalData)
			{
				await AppendIncrementalDataStreamAsync(new IncrementalDataStreamContext()
				{
					DataSetFieldInfo = new DataSetFieldMetaInfo()
					{
						DataSet = dataSet,
						ColumnName = dataSetField.ColumnName,
						ColumnType = dataSetField.DataType,
						MaxValue = maxIncrementalValue
					},
					
					IncrementalStream = new IncrementalStreamingData()
					{
						ResultStreaming = orderedIncrementalData, 
						StreamingQuery = incrementalQuery
					}
				}, cToken);
				
				// Logged only after the append completes. A failure propagates without an
				// EndSuccess entry.
				ReloadingLogger.AddLog(ActionTypeDataTransfer.EndSuccess, "Incremental data added successfully");
			}
		}
		
		/// <summary>
		/// Расширенный процессинг максимального значения поля инкремента
		/// </summary>
		/// <param name="incrementalContext">Общие настройки для получения инкрементальных данных</param>
		/// <param name="valueType">Тип данных поля инкремента</param>
		/// <param name="maxIncrementalValue">Актуальное значение инкремента</param>
		protected virtual object? PostProcessingMaxIncrementalValue(T incrementalContext, DataSetFieldDataType valueType, object? maxIncrementalValue)
		{
			// By default the max value is passed through unchanged.
			return maxIncrementalValue;
		}
	}
}
