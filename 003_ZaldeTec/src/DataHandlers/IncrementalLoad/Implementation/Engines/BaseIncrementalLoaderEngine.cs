using ZaldeTec.Models.Enums;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines
{
	/// <inheritdoc cref="IIncrementalLoaderEngine{T}"/>
	/// <typeparam name="T">
	/// Настройки загрузки инкрементальных данных/>
	/// </typeparam>
	internal abstract class BaseIncrementalLoaderEngine<T> : IIncrementalLoaderEngine<T> where T: IIncrementalContext
	{
		/// <summary>
		/// Shared by all engines: the context loads entities, the source reads new rows, the target
		/// writes to the warehouse, and the logger records each step.
		/// </summary>
		protected readonly ZaldeTecDatabaseContext ZaldeTecDatabase;
		protected readonly IIncrementalSource IncrementalSource;
		protected readonly IIncrementalTarget IncrementalTarget;
		protected readonly IEtlReloadingLogger ReloadingLogger;
		
		protected BaseIncrementalLoaderEngine(ZaldeTecDatabaseContext zaldeTecDatabase, 
			IIncrementalSource incrementalSource, 
			IIncrementalTarget incrementalTarget,
			IEtlReloadingLogger reloadingLogger)
		{
			ZaldeTecDatabase = zaldeTecDatabase;
			IncrementalSource = incrementalSource;
			IncrementalTarget = incrementalTarget;
			ReloadingLogger = reloadingLogger;
		}

		/// <inheritdoc />
		public abstract Task ExecuteIncrementalTransferAsync(T incrementalContext, CancellationToken cToken = default);
		
		/// <summary>
		/// Дополнить имеющийся набор данных потоковыми данными из другого источника
		/// </summary>
		/// <param name="context">Контекст инкрементальной загрузки с потоком данных и мета-информацией</param>
		/// <param name="cToken">Токен отмены</param>
		protected abstract Task AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context, CancellationToken cToken = default);
		
		/// <summary>
		/// Подгрузить сущность
		/// </summary>
		/// <param name="incrementalContext">Контекст инкрементальной загрузки</param>
		/// <param name="cToken">Токен отмены</param>
		/// <returns>DataSet объект из АПИ</returns>
		/// <exception cref="KeyNotFoundException">Ошибка подгрузки сущности</exception>
		protected async Task<DataSet> ValidateDataSetAsync(IIncrementalContext incrementalContext, CancellationToken cToken = default)
		{
			// DataSource is included because engines log its Name and
			// GetMaxIncrementalFieldValueAsync requires it. A missing dataset throws
			// KeyNotFoundException.
			DataSet? dataSet = await ZaldeTecDatabase.DataSets.Include(ds => ds.DataSource).FirstOrDefaultAsync(ds => ds.Id == incrementalContext.SourceDataSetId, cToken);
			
			if (dataSet == null)
			{
				throw new KeyNotFoundException($"Cannot find dataset with id = {incrementalContext.SourceDataSetId}");
			}

			return dataSet;
		}
	}
}
