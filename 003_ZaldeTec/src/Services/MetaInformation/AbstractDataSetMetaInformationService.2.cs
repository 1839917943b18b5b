/*
 * Builds dataset meta information (row count plus per-field min, max, unique-value count, value
 * count and density) for one ETL table. It loads the table, its data source and its fields from
 * the application database, asks a handler from the injected factory to run the meta-information
 * query, then reads the single returned row. Result columns are found by alias, matched without
 * regard to case: one shared row-count alias, and per-field aliases made of a prefix plus the
 * field's ColumnAlias. Derived services call the protected async method, and any failure is logged
 * and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.MetaInformation;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services.MetaInformation;

public abstract class AbstractDataSetMetaInformationService
{
    protected readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IDataBaseMetaInformationHandlerFactory _dataBaseMetaInformationHandlerFactory;
    /// <summary>
    /// Meta-information kind passed to the handler's query call.
    /// </summary>
    private const MetaInformationType META_INFORMATION_TYPE = MetaInformationType.DataSetMetaInformation;
    protected readonly ILogger<AbstractDataSetMetaInformationService> _logger;

    protected AbstractDataSetMetaInformationService(ZaldeTecDatabaseContext dbContext,
        IDataBaseMetaInformationHandlerFactory dataBaseMetaInformationHandlerFactory,
        ILogger<AbstractDataSetMetaInformationService> logger)
    {
        ArgumentNullException.ThrowIfNull(dbContext);
        ArgumentNullException.ThrowIfNull(dataBaseMetaInformationHandlerFactory);
        ArgumentNullException.ThrowIfNull(logger);

        _dbContext = dbContext;
        _dataBaseMetaInformationHandlerFactory = dataBaseMetaInformationHandlerFactory;
        _logger = logger;
    }

    private DataSetMetaInformation GetDataSetMetaInformationResult(QueryResultStreaming resultStreaming,
        ICollection<EtlTableField> fields,
        int dataSetId)
    {
        ArgumentNullException.ThrowIfNull(resultStreaming);
        ArgumentNullException.ThrowIfNull(fields);

        // Only the first row is read, and First throws if the stream has no rows; the caller's
        // catch logs that exception and rethrows it.
        var row = resultStreaming.RowsDataStreaming.First();
        var queryFieldsData = resultStreaming.FieldsData;

        var dataSetMetaInformation = new DataSetMetaInformation
        {
            EtlTableId = dataSetId,
            DataSetTableMetaInformation = new DataSetTableMetaInformation
            {
                FieldsCount = fields.Count
            },
            DataSetFieldMetaInformations = new List<DataSetBaseFieldMetaInformation>()
        };

        // FindIndex returns -1 when no column carries this alias, so RowCount keeps its default
        // unless the query produced the column.
        var rowCountIndex = Array.FindIndex(queryFieldsData, data => data.ColumnAlias.Equals("row_count_info", StringComparison.OrdinalIgnoreCase));
        if (rowCountIndex != -1)
        {
            dataSetMetaInformation.DataSetTableMetaInformation.RowCount = Convert.ToInt64(row[rowCountIndex]);
        }

        // The foreach casts each EtlTableField to DataSetField, so every field must be a
        // DataSetField at runtime or the loop throws InvalidCastException.
        foreach (DataSetField field in fields)
        {
            // Per-field aliases join a prefix to the field alias: a field aliased "price" is
            // looked up as "min_value_meta_infos_price". Either index may be -1 and is handed to
            // the factory unchanged.
            int minValueIndex = Array.FindIndex(queryFieldsData, data => data.ColumnAlias.Equals("min_value_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
            int maxValueIndex = Array.FindIndex(queryFieldsData, data => data.ColumnAlias.Equals("max_value_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));

            var dataSetBaseFieldMetaInformation = BaseFieldMetaInformationFactory.CreateBaseFieldMetaInformation(field.DataType, minValueIndex, maxValueIndex, row);
            dataSetBaseFieldMetaInformation.EtlTableFieldId = field.Id;

            int uniqueValuesCountIndex = Array.FindIndex(queryFieldsData, data => data.ColumnAlias.Equals("unique_values_count_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
            int valuesCountIndex = Array.FindIndex(queryFieldsData, data => data.ColumnAlias.Equals("values_count_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));
            int dataDensityIndex = Array.FindIndex(queryFieldsData, data => data.ColumnAlias.Equals("data_density_meta_infos_" + field.ColumnAlias, StringComparison.OrdinalIgnoreCase));

            // The three statistics are set only as a group: if any of the three columns is
            // missing, none of them is assigned.
            if (uniqueValuesCountIndex != -1 && valuesCountIndex != -1 && dataDensityIndex != -1)
            {
                dataSetBaseFieldMetaInformation.UniqueValuesCount = Convert.ToInt32(row[uniqueValuesCountIndex]);
                dataSetBaseFieldMetaInformation.ValuesCount = Convert.ToInt32(row[valuesCountIndex]);
                dataSetBaseFieldMetaInformation.DataDensity = Convert.ToInt32(row[dataDensityIndex]);
            }

            dataSetMetaInformation.DataSetFieldMetaInformations.Add(dataSetBaseFieldMetaInformation);
        }

        return dataSetMetaInformation;
    }

    protected async Task<DataSetMetaInformation?> GetDataSetMetaInformationFromDbOrDefaultAsync(int dataSetId, CancellationToken cToken)
    {
        try
        {
            EtlTable? etlTable = await _dbContext.EtlTables.FirstOrDefaultAsync(set => set.Id == dataSetId, cToken);

            if (etlTable == null)
            {
                return null;
            }

            // Only DataSet tables get their DataSource loaded and attached before the handler is
            // created; a dataset whose source row is missing yields null.
            if (etlTable is DataSet dataset)
            {
                DataSource? dataSource = _dbContext.DataSources.FirstOrDefault(ds => ds.Id == dataset.DataSourceId);

                if (dataSource == null)
                {
                    return null;
                }

                etlTable.DataSource = dataSource;
            }

            List<EtlTableField> etlTableFields = await _dbContext.EtlTableFields.Where(field => field.EtlTableId == dataSetId).ToListAsync(cToken);

            var handler = _dataBaseMetaInformationHandlerFactory.Create(etlTable, MetaInformationType.DataSetMetaInformation);

            // The using declaration disposes the stream when the method returns, after the result
            // has been mapped. A null stream means the handler had nothing to return, and the
            // method then returns null.
            using var resultStreaming = await handler.GetMetaInformationFromDbOrDefaultAsync(etlTable, etlTableFields, META_INFORMATION_TYPE, cToken);

            return resultStreaming == null ? null : GetDataSetMetaInformationResult(resultStreaming, etlTableFields, dataSetId);
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace after logging.
            _logger.LogError(ex, "Get metainformation from db error");

            throw;
        }
    }
}
