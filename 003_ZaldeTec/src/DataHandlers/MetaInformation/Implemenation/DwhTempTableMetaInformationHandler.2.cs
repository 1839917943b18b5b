/*
 * Builds the base metadata query for ETL tables of type Table or TempTable. The handler loads the
 * table's dataset transformations and requests a temp table query. It streams that query once to
 * learn its columns. The database handler then rebuilds the query by applying the transformations
 * over those columns.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.MetaInformation.Implemenation;

public class DwhTempTableMetaInformationHandler : AbstractDwhMetaInformationHandler
{
	public DwhTempTableMetaInformationHandler(
		ZaldeTecDatabaseContext dbContext,
		IDataHandlersService dataHandlersService,
		IDataSourceService dataSourceService) :
			base(
                dbContext,
                dataHandlersService,
                dataSourceService)
	{
	}

	/// <summary>
	/// Only Table and TempTable types pass. Every other type makes GetBaseQueryOrDefaultAsync throw
	/// an ArgumentException.
	/// </summary>
	private static bool CheckCanHandleEtlTable(EtlTable etlTable)
	{
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

		if (etlTable.Type == EtlTableType.Table || etlTable.Type == EtlTableType.TempTable)
            return true;
        
        return false;
    }

    protected override async Task<QueryBuilder?> GetBaseQueryOrDefaultAsync(
            AbstractDatabaseHandler databaseHandler,
            EtlTable etlTable,
            DataSource dataSource,
            CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

		if (!CheckCanHandleEtlTable(etlTable))
        {
            throw new ArgumentException(
                $"Cannot create temp table base metainformation query for etl table type '{etlTable.Type}'");
        }

        // The transformations are loaded before the base query is built, and they are applied to
        // it at the end.
        var transformations = await GetDataSetTransformationsAsync(etlTable, cToken);
        QueryBuilder? baseQuery;

        // Only ETL-process sources scope the temp table query to this ETL table's id. Other
        // sources pass null and query by data source alone.
        if (dataSource.Category == DataSourceCategory.ETLProcess)
        {
            baseQuery = await databaseHandler.GetTempTableQuery(
                dataSourceId: dataSource.Id,
                etlTableId: etlTable.Id,
                false,
                false,
                cToken);
        }
        else
        {
            baseQuery = await databaseHandler.GetTempTableQuery(
                dataSourceId: dataSource.Id,
                etlTableId: null,
                false,
                false,
                cToken);
        }

        // This cast throws InvalidCastException if the handler is not an
        // AbstractDataWarehouseHandler.
        string dwhConnectionString = ((AbstractDataWarehouseHandler)databaseHandler).GetDataWarehouseConnectionString();

        // This step runs the base query through the handler that GetDatabaseHandler picks for the
        // ETL table, not through the databaseHandler argument.
        QueryResultStreaming? r = await GetQueryResultStreamingAsync(
            GetDatabaseHandler(etlTable),
            dataSource,
            baseQuery,
            cToken);

        // When there is no streaming result, the method returns null instead of throwing.
        if (r == null)
            return null;

        // Each streamed column becomes a base field whose alias equals its column name. For
        // example, a column "Amount" becomes the field Amount/Amount.
        var baseFields = r.FieldsData
            .Select(s => new DataSetFieldViewModel()
            {
                ColumnAlias = s.ColumnName,
                ColumnName = s.ColumnName,
                DataType = s.DataType,
                FieldType = s.FieldType,
            })
            .ToList();

        return await databaseHandler.ConstructQueryByTransformations(
            baseQuery,
            dataSource,
            baseFields,
            transformations,
            dwhConnectionString,
            cToken: cToken);
    }
}
