/*
 * Builds low-cardinality statistics for the string fields of a data set. GetMetaInformationAsync
 * loads the ETL table and its fields and asks the handler that the factory creates for that table
 * to run the meta-information query. It then turns the first result row into one DTO per string
 * field whose two statistic columns are present. A missing table or a null query result gives
 * NotFound. The streaming result is disposed after the DTOs are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Services.MetaInformation.Implementation
{
    public sealed class LowCardinalityMetaInformationService : IMetaInformationService<List<LowCardinalityMetaInformationDTO>>
    {
        private const MetaInformationType META_INFORMATION_TYPE = MetaInformationType.LowCardinalityMetaInformation;

        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IDataBaseMetaInformationHandlerFactory _dataBaseMetaInformationHandlerFactory;

        public LowCardinalityMetaInformationService(ZaldeTecDatabaseContext dbContext,
                                                    IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory)
        {
            _dbContext = dbContext;
            _dataBaseMetaInformationHandlerFactory = dataBaseMetaInformationHandlerFactory;
        }

        public async Task<IOperationResult<List<LowCardinalityMetaInformationDTO>?>> GetMetaInformationAsync(int dataSetId, CancellationToken cToken = default)
        {
            var table = await _dbContext.EtlTables.FirstOrDefaultAsync(table => table.Id == dataSetId, cToken);

            if (table == null)
            {
                return OperationResult.NotFound<List<LowCardinalityMetaInformationDTO>?>();
            }

            // All fields of the table are loaded; the string filter is applied later, when reading
            // the result.
            var fields = await _dbContext.EtlTableFields.Where(field => field.EtlTableId == dataSetId).ToListAsync(cToken);

            // The using declaration keeps the stream open until the method returns, which happens
            // after GetDataSetMetaInformationResult has read the row.
            using var resultStreaming = await _dataBaseMetaInformationHandlerFactory.Create(table, MetaInformationType.LowCardinalityMetaInformation)
                                                                                     .GetMetaInformationFromDbOrDefaultAsync(table, fields, MetaInformationType.LowCardinalityMetaInformation, cToken);

            if (resultStreaming == null)
            {
                return OperationResult.NotFound<List<LowCardinalityMetaInformationDTO>?>();
            }

            return OperationResult.Success(GetDataSetMetaInformationResult(resultStreaming, fields));
        }

        private List<LowCardinalityMetaInformationDTO> GetDataSetMetaInformationResult(SerializationTypes.QueryResultStreaming resultStreaming, ICollection<Database.Entities.ETL.EtlTableField> fields)
        {
            List<LowCardinalityMetaInformationDTO> result = new();

            // Only the first row is read: each statistic is a column of that row, located by alias
            // below.
            var row = resultStreaming.RowsDataStreaming.First();

            foreach (var field in fields.Where(field => field.DataType == Core.Enums.DataSetFieldDataType.String))
            {
                // Column aliases are built from a prefix plus the field alias and compared
                // ignoring case; for example, field "city" is looked up as
                // "unique_values_count_meta_infos_city" and "max_lenght_value_meta_infos_city".
                int uniqValuesCountFieldIndex = Array.FindIndex(resultStreaming.FieldsData, data => data.ColumnAlias.Equals($"unique_values_count_meta_infos_{field.ColumnAlias}", StringComparison.OrdinalIgnoreCase));
                int maxLengthValueFieldValue = Array.FindIndex(resultStreaming.FieldsData, data => data.ColumnAlias.Equals($"max_lenght_value_meta_infos_{field.ColumnAlias}", StringComparison.OrdinalIgnoreCase));

                // A field missing either column is skipped, so the list can be shorter than the
                // number of string fields, or empty.
                if (uniqValuesCountFieldIndex != -1 && maxLengthValueFieldValue != -1)
                {
                    // Convert.ToInt32 turns a null cell into 0 and throws OverflowException for a
                    // value outside the int range.
                    result.Add(new LowCardinalityMetaInformationDTO()
                    {
                        ColumnAlias = field.ColumnAlias,
                        MaxLengthValue = Convert.ToInt32(row[maxLengthValueFieldValue]),
                        UniqValuesCount = Convert.ToInt32(row[uniqValuesCountFieldIndex])
                    });
                }
            }

            return result;
        }
    }
}
