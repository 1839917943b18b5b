/*
 * Loads data by an incremental field but rewinds the start value by a configured offset and then
 * rebuilds the table. Rows beyond the rewound value are no longer kept from the old table, so a
 * recent window can be reloaded from the source. It reuses the ExtendedIncrementalLoaderEngine
 * flow and overrides only the max-value post-processing and the write step.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines
{
	/// <inheritdoc cref="ExtendedIncrementalLoaderEngine{T}"/>
	/// <remarks>
	/// Контекст инкрементальной загрузки: <see cref="IncrementalContextWithFieldAndOffset"/>
	/// </remarks>
	internal sealed class IncrementalLoaderByOffsetEngine : ExtendedIncrementalLoaderEngine<IncrementalContextWithFieldAndOffset>
	{
		public IncrementalLoaderByOffsetEngine(ZaldeTecDatabaseContext zaldeTecDatabase, IIncrementalSource incrementalSource, IIncrementalTarget incrementalTarget, 
			IEtlReloadingLogger reloadingLogger, IValidator<DataSetField> incrementalFieldValidator) : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger, incrementalFieldValidator) { }

		/// <summary>
		/// Null or DBNull means the table has no maximum yet, so the value is passed through
		/// unshifted. The shift applies only when Offset is set and positive; zero or null leaves
		/// the value unchanged. DateTime and Date subtract days, with Date turned into a DateOnly.
		/// Int64 and Double subtract the number itself: a maximum of 1000 with offset 50 gives 950.
		/// Other types are returned unchanged.
		/// </summary>
		protected override object? PostProcessingMaxIncrementalValue(IncrementalContextWithFieldAndOffset incrementalContext, DataSetFieldDataType valueType, object? maxIncrementalValue)
		{
			if (maxIncrementalValue is null or DBNull)
			{
				return maxIncrementalValue;
			}
			
			return incrementalContext.Offset is > 0 ? valueType switch
			{
				DataSetFieldDataType.DateTime => ((DateTime)maxIncrementalValue).AddDays(-incrementalContext.Offset.Value),
				DataSetFieldDataType.Date => DateOnly.FromDateTime(((DateTime)maxIncrementalValue).AddDays(-incrementalContext.Offset.Value)),
				DataSetFieldDataType.Int64 => Convert.ToInt64(maxIncrementalValue) - incrementalContext.Offset.Value,
				DataSetFieldDataType.Double => Convert.ToDouble(maxIncrementalValue) - incrementalContext.Offset.Value,
				_ => maxIncrementalValue
			} : maxIncrementalValue;
		}

		protected override Task AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context, CancellationToken cToken = default)
		{
			// Passes the column name, shifted MaxValue and column type, so the target keeps stored
			// rows at or below that value and unions them with the incoming stream.
			return IncrementalTarget.ReplaceIncrementalDataStreamAsync(context.DataSetFieldInfo.DataSet, context.IncrementalStream.ResultStreaming, context.IncrementalStream.StreamingQuery, context.DataSetFieldInfo.ColumnName, context.DataSetFieldInfo.MaxValue, context.DataSetFieldInfo.ColumnType, cToken);
		}
	}
}
