/*
 * Builds low-cardinality statistics for the string fields of a data set. It loads the ETL table
 * and its fields, gets a query result from a handler the factory picks for the table, and maps the
 * result's first row into one DTO per matching field. It returns NotFound when the table is
 * missing or the handler yields null.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.MetaInformation;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Models.Enums;
using System.Linq.Expressions;

namespace ZaldeTec.Services.MetaInformation.Implementation
{
	public sealed class LowCardinalityMetaInformationService : IMetaInformationService<List<LowCardinalityMetaInformationDTO>>
	{
		private readonly ZaldeTecDatabaseContext _dbContext;
		private readonly IDataBaseMetaInformationHandlerFactory _dataBaseMetaInformationHandlerFactory;
		private const MetaInformationType META_INFORMATION_TYPE = MetaInformationType.LowCardinalityMetaInformation;

		public LowCardinalityMetaInformationService(ZaldeTecDatabaseContext dbContext, IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory)
		{
			_dbContext = dbContext;
			_dataBaseMetaInformationHandlerFactory = dataBaseMetaInformationHandlerFactory;
		}

		public async Task<IOperationResult<List<LowCardinalityMetaInformationDTO>>> GetMetaInformationAsync(int dataSetId, CancellationToken cToken = default)
		{
			var table = await _dbContext.EtlTables.FirstOrDefaultAsync((table) => table.Id == dataSetId, cToken);

			if (table == null)
				return OperationResult.NotFound<List<LowCardinalityMetaInformationDTO>>();

			var fields = await _dbContext.EtlTableFields.Where((field) => field.EtlTableId == dataSetId).ToListAsync(cToken);

			// The reader is disposed when the method returns, after the mapping below has consumed
			// it.
			using var queryResultReader = await _dataBaseMetaInformationHandlerFactory
				.Create(table, META_INFORMATION_TYPE).
					GetMetaInformationFromDbOrDefaultAsync(table, fields, META_INFORMATION_TYPE, cToken);

			if (queryResultReader == null)
				return OperationResult.NotFound<List<LowCardinalityMetaInformationDTO>>();

			return OperationResult.Success(GetDataSetMetaInformationResult(queryResultReader, fields));
		}

		private List<LowCardinalityMetaInformationDTO> GetDataSetMetaInformationResult(SerializationTypes.QueryResultStreaming resultStreaming, ICollection<Models.ETL.EtlTableField> fields)
		{
			List<LowCardinalityMetaInformationDTO> metaInformationList = new List<LowCardinalityMetaInformationDTO>();

			// Only the first row is read. First throws if the result has no rows.
			var data = resultStreaming.RowsDataStreaming.First();

			foreach (var field in fields.Where(field => field.DataType == Core.Enums.DataSetFieldDataType.String))
			{
				// For a field with alias "city", this looks for the column
				// "unique_values_count_meta_infos_city", ignoring case. A field is skipped when
				// either of its two columns is absent.
				var indexUniqValuesCount = Array.FindIndex(resultStreaming.FieldsData,
					data => data.ColumnAlias.Equals($"unique_values_count_meta_infos_{field.ColumnAlias}", StringComparison.OrdinalIgnoreCase));

				// The alias prefix is matched exactly as spelled here,
				// "max_lenght_value_meta_infos_".
				var indexMaxValueLength = Array.FindIndex(resultStreaming.FieldsData,
					data => data.ColumnAlias.Equals($"max_lenght_value_meta_infos_{field.ColumnAlias}", StringComparison.OrdinalIgnoreCase));

				if (indexUniqValuesCount != -1 && indexMaxValueLength != -1)
				{
					// Convert.ToInt32 returns 0 for a null value and throws for values outside the
					// Int32 range or values that cannot be converted.
					var meta_info = new LowCardinalityMetaInformationDTO
					{
						ColumnAlias = field.ColumnAlias,
						MaxLengthValue = Convert.ToInt32(data[indexMaxValueLength]),
						UniqValuesCount = Convert.ToInt32(data[indexUniqValuesCount])
					};

					metaInformationList.Add(meta_info);
				}
			}

			return metaInformationList;
		}
	}
}
