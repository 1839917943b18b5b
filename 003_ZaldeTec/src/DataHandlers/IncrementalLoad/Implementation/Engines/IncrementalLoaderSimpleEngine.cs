/*
 * Loads a dataset incrementally without any incremental field. It only checks that the dataset
 * exists, opens the source stream for the whole dataset, numbers the rows after the table's last
 * order index and appends them. No maximum value is read, so no filtering by field takes place on
 * this side.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines
{
	/// <inheritdoc cref="BaseIncrementalLoaderEngine{T}"/>
	/// <remarks>
	/// Контекст инкрементальной загрузки: <see cref="IncrementalContext"/>
	/// </remarks>
	internal sealed class IncrementalLoaderSimpleEngine : BaseIncrementalLoaderEngine<IncrementalContext>
	{
		public IncrementalLoaderSimpleEngine(ZaldeTecDatabaseContext zaldeTecDatabase, 
			IIncrementalSource incrementalSource, 
			IIncrementalTarget incrementalTarget,
			IEtlReloadingLogger reloadingLogger) : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger)
		{
		}

		public override async Task ExecuteIncrementalTransferAsync(IncrementalContext incrementalContext, CancellationToken cToken = default)
		{
			DataSet dataSet = await ValidateDataSetAsync(incrementalContext, cToken);
			
			// The order column is taken as the last column of the existing warehouse table, and
			// its maximum must convert to Int64. Otherwise the target throws
			// InvalidOperationException before any source stream is opened.
			var (maxOrderIndex, orderColumnName) = await IncrementalTarget.GetLastOrderIndexColumnIncrementalInfoAsync(dataSet, cToken);
			
			(QueryResultStreaming incrementalQueryResult, QueryBuilder incrementalQuery) = await IncrementalSource.GetIncrementalStreamedDataAsync(dataSet, cToken);
			ReloadingLogger.AddLog(ActionTypeDataTransfer.OpenedIncrementalSourceStream, $"Opened incremental source stream from datasource \"{dataSet.DataSource.Name}\"");
			
			// New rows continue the numbering of stored ones: if the table's maximum order index
			// is 500, 501 is passed as the start for the incoming stream. The using block disposes
			// the ordered stream even when the append throws.
			QueryResultStreaming orderedIncrementalData = incrementalQueryResult.CreateOrdered(orderColumnName, maxOrderIndex + 1);
			
			using(orderedIncrementalData)
			{
				// The override below reads only the DataSet and the stream parts of this context,
				// so the field metadata is not needed by the write.
				await AppendIncrementalDataStreamAsync(new IncrementalDataStreamContext()
				{
					DataSetFieldInfo = new DataSetFieldMetaInfo()
					{
						DataSet = dataSet,
						ColumnName = String.Empty,
						MaxValue = String.Empty
					},

					IncrementalStream = new IncrementalStreamingData()
					{
						ResultStreaming = orderedIncrementalData,
						StreamingQuery = incrementalQuery
					}
				}, cToken);
				
				// Logged only after the append completes. A failed append propagates its exception
				// and skips this entry.
				ReloadingLogger.AddLog(ActionTypeDataTransfer.EndSuccess, "Incremental data added successfully");
			}
		}

		/// <summary>
		/// Uses the same four-argument append as the field-based engine.
		/// </summary>
		protected override Task AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context, CancellationToken cToken = default)
		{
			return IncrementalTarget.AppendIncrementalDataStreamAsync(context.DataSetFieldInfo.DataSet, context.IncrementalStream.ResultStreaming, context.IncrementalStream.StreamingQuery, cToken);
		}
	}
}
