/*
 * Builds a DataSetMetaInformation entity for one ETL table by loading the table and its fields,
 * running a metadata query through a handler that the factory picks, and mapping the single result
 * row onto table- and field-level statistics. GetDataSetMetaInformationFromDbOrDefaultAsync drives
 * the flow and returns null when the table is missing, when a DataSet's data source is missing, or
 * when the handler yields no result. GetDataSetMetaInformationResult matches result columns to
 * fields by fixed alias prefixes joined to each field's ColumnAlias. Any exception is logged and
 * rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Services.MetaInformation
{
	public abstract class AbstractDataSetMetaInformationService
	{
		protected readonly ZaldeTecDatabaseContext _dbContext;
		private readonly IDataBaseMetaInformationHandlerFactory _dataBaseMetaInformationHandlerFactory;

		private const MetaInformationType META_INFORMATION_TYPE = MetaInformationType.DataSetMetaInformation;

		protected readonly ILogger<AbstractDataSetMetaInformationService> _logger;

		protected AbstractDataSetMetaInformationService(ZaldeTecDatabaseContext dbContext, IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory, ILogger<AbstractDataSetMetaInformationService> logger)
		{
			ArgumentNullException.ThrowIfNull(dbContext);
			ArgumentNullException.ThrowIfNull(dataBaseMetaInformationHandlerFactory);
			ArgumentNullException.ThrowIfNull(logger);
			_dbContext = dbContext;
			_dataBaseMetaInformationHandlerFactory = dataBaseMetaInformationHandlerFactory;
			_logger = logger;
		}

		/// <summary>
		/// Reads statistics from the first result row only; First throws if the stream has no rows.
		/// Each field's columns are found by name, not position, so the query may return them in
		/// any order.
		/// </summary>
		private DataSetMetaInformation GetDataSetMetaInformationResult(QueryResultStreaming resultStreaming, ICollection<EtlTableField> fields, int dataSetId)
		{
			ArgumentNullException.ThrowIfNull(resultStreaming);
			ArgumentNullException.ThrowIfNull(fields);
			object[] array = resultStreaming.RowsDataStreaming.First();
			ZaldeTec.SerializationTypes.QueryFieldData[] fieldsData = resultStreaming.FieldsData;
			DataSetMetaInformation dataSetMetaInformation = new DataSetMetaInformation
			{
				EtlTableId = dataSetId,
				DataSetTableMetaInformation = new DataSetTableMetaInformation
				{
					FieldsCount = fields.Count
				},
				DataSetFieldMetaInformations = new List<DataSetBaseFieldMetaInformation>()
			};
			// The row-count column is optional; when it is absent, RowCount keeps its default
			// value.
			int num = Array.FindIndex(fieldsData, (ZaldeTec.SerializationTypes.QueryFieldData data) => data.ColumnAlias.Equals("row_count_info", StringComparison.OrdinalIgnoreCase));
			if (num != -1)
			{
				dataSetMetaInformation.DataSetTableMetaInformation.RowCount = Convert.ToInt64(array[num]);
			}
			IEnumerator<EtlTableField> enumerator = fields.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					// Every field must be a DataSetField, or the cast throws InvalidCastException.
					ZaldeTec.Database.Entities.DataSetField field = (ZaldeTec.Database.Entities.DataSetField)enumerator.Current;
					// For a field with ColumnAlias "price", this searches case-insensitively for
					// "min_value_meta_infos_price"; an index of -1 means the column is absent and
					// is passed to the factory as-is.
					int minValueColumnIndex = Array.FindIndex(fieldsData, (ZaldeTec.SerializationTypes.QueryFieldData data) => data.ColumnAlias.Equals("min_value_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
					int maxValueColumnIndex = Array.FindIndex(fieldsData, (ZaldeTec.SerializationTypes.QueryFieldData data) => data.ColumnAlias.Equals("max_value_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
					DataSetBaseFieldMetaInformation dataSetBaseFieldMetaInformation = BaseFieldMetaInformationFactory.CreateBaseFieldMetaInformation(field.DataType, minValueColumnIndex, maxValueColumnIndex, array);
					dataSetBaseFieldMetaInformation.EtlTableFieldId = field.Id;
					int num2 = Array.FindIndex(fieldsData, (ZaldeTec.SerializationTypes.QueryFieldData data) => data.ColumnAlias.Equals("unique_values_count_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
					int num3 = Array.FindIndex(fieldsData, (ZaldeTec.SerializationTypes.QueryFieldData data) => data.ColumnAlias.Equals("values_count_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
					int num4 = Array.FindIndex(fieldsData, (ZaldeTec.SerializationTypes.QueryFieldData data) => data.ColumnAlias.Equals("data_density_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
					// The three counts are set only when all three columns exist; if any is
					// missing, none of them are filled in.
					if (num2 != -1 && num3 != -1 && num4 != -1)
					{
						dataSetBaseFieldMetaInformation.UniqueValuesCount = Convert.ToInt32(array[num2]);
						dataSetBaseFieldMetaInformation.ValuesCount = Convert.ToInt32(array[num3]);
						dataSetBaseFieldMetaInformation.DataDensity = Convert.ToInt32(array[num4]);
					}
					dataSetMetaInformation.DataSetFieldMetaInformations.Add(dataSetBaseFieldMetaInformation);
				}
				return dataSetMetaInformation;
			}
			finally
			{
				((IDisposable)enumerator)?.Dispose();
			}
		}

		/// <summary>
		/// The caller gets null when there is nothing to report, and an exception only for real
		/// failures. Exceptions are rethrown after logging.
		/// </summary>
		protected async Task<DataSetMetaInformation> GetDataSetMetaInformationFromDbOrDefaultAsync(int dataSetId, CancellationToken cToken)
		{
			try
			{
				EtlTable etlTable = await _dbContext.EtlTables.FirstOrDefaultAsync((ZaldeTec.Database.Entities.ETL.EtlTable set) => set.Id == dataSetId, cToken);
				if (etlTable == null)
				{
					return null;
				}
				// Only DataSet tables need their DataSource loaded; other ETL tables go straight
				// on to loading fields.
				if (etlTable is ZaldeTec.Database.Entities.DataSet dataset)
				{
					ZaldeTec.Database.Entities.DataSource dataSource = _dbContext.DataSources.FirstOrDefault((ZaldeTec.Database.Entities.DataSource ds) => ds.Id == dataset.DataSourceId);
					if (dataSource == null)
					{
						return null;
					}
					// Attaches the loaded source to the table before the table is handed to the
					// handler factory and the handler.
					etlTable.DataSource = dataSource;
				}
				List<EtlTableField> etlTableFields = await _dbContext.EtlTableFields.Where((EtlTableField field) => field.EtlTableId == dataSetId).ToListAsync(cToken);
				// The factory picks a handler for this table and metadata type; that handler runs
				// the query against the fields just loaded.
				QueryResultStreaming queryResultStreaming = await _dataBaseMetaInformationHandlerFactory.Create(etlTable, MetaInformationType.DataSetMetaInformation).GetMetaInformationFromDbOrDefaultAsync(etlTable, etlTableFields, MetaInformationType.DataSetMetaInformation, cToken);
				try
				{
					// The finally block disposes the streaming result even when mapping throws,
					// for example when the stream has no rows.
					return (queryResultStreaming == null) ? null : GetDataSetMetaInformationResult(queryResultStreaming, etlTableFields, dataSetId);
				}
				finally
				{
					((IDisposable)queryResultStreaming)?.Dispose();
				}
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, "Get metainformation from db error");
				// A bare throw keeps the original stack trace.
				throw;
			}
		}
	}
}
