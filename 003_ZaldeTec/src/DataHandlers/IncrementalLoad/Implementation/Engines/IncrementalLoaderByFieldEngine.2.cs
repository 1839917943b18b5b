/*
 * Loads rows chosen by an incremental field and appends them to the dataset's warehouse table. The
 * inherited ExtendedIncrementalLoaderEngine flow checks the dataset and field, reads the current
 * maximum and opens the ordered source stream. This engine supplies only the final write step.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines
{
	/// <inheritdoc cref="ExtendedIncrementalLoaderEngine{T}"/>
	/// <remarks>
	/// Контекст инкрементальной загрузки: <see cref="IncrementalContextWithField"/>
	/// </remarks>
	internal sealed class IncrementalLoaderByFieldEngine : ExtendedIncrementalLoaderEngine<IncrementalContextWithField>
	{
		public IncrementalLoaderByFieldEngine(ZaldeTecDatabaseContext zaldeTecDatabase, 
			IIncrementalSource incrementalSource, 
			IIncrementalTarget incrementalTarget,
			IEtlReloadingLogger reloadingLogger,
			IValidator<DataSetField> incrementalFieldValidator) : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger, incrementalFieldValidator)
		{
		}

		/// <summary>
		/// Calls the four-argument target overload, which adjusts column types and string limits
		/// before appending. Existing rows are left as they are, and the maximum stored in the
		/// context is not used here.
		/// </summary>
		protected override Task AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context, CancellationToken cToken = default)
		{
			return IncrementalTarget.AppendIncrementalDataStreamAsync(context.DataSetFieldInfo.DataSet, context.IncrementalStream.ResultStreaming, context.IncrementalStream.StreamingQuery, cToken);
		}
	}
}
