/*
 * Builds the base query that describes a data set's staging (temp) table in the data warehouse.
 * GetBaseQueryOrDefaultAsync checks the ETL table type and loads its transformations. It then gets
 * the temp table query from the handler and runs that query through the streaming helper to learn
 * the column list. Finally it has the handler wrap the base query with those transformations. It
 * returns null when the streaming helper yields no result.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.MetaInformation.Implemenation;

public class DwhTempTableMetaInformationHandler(Database.DbContext.ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, IDataSourceService dataSourceService)
        : AbstractDwhMetaInformationHandler(dbContext, dataHandlersService, dataSourceService)
{
        #region Override methods

        #region Get base query or default

        /// <summary>
        /// Only data set and sub-data-set ETL tables have a staging table to describe; any other type is
        /// rejected by the caller with ArgumentException.
        /// </summary>
        private static bool CheckCanHandleEtlTable(EtlTable etlTable)
        {
                ArgumentNullException.ThrowIfNull(etlTable);
                return etlTable.Type is EtlTableType.Dataset or EtlTableType.SubDataset;
        }

        protected override async Task<QueryBuilder> GetBaseQueryOrDefaultAsync(AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default)
        {
                ArgumentNullException.ThrowIfNull(databaseHandler);
                ArgumentNullException.ThrowIfNull(dataSource);
                ArgumentNullException.ThrowIfNull(etlTable);

                // Types other than Dataset and SubDataset fail here, before any database work is
                // done.
                if (!CheckCanHandleEtlTable(etlTable))
                        throw new ArgumentException($"Cannot create temp table base metainformation query for etl table type '{etlTable.Type}'");

                var transformations = await GetDataSetTransformationsAsync(etlTable, cToken);

                // File sources pass the ETL table id to GetTempTableQuery along with the data
                // source id; other categories pass null in its place.
                var baseQuery = dataSource.Category == DataSourceCategory.File
                        ? await databaseHandler.GetTempTableQuery(dataSource.Id, etlTable.Id, true, false, cToken)
                        : await databaseHandler.GetTempTableQuery(dataSource.Id, null, true, false, cToken);

                // The handler must be an AbstractDataWarehouseHandler; any other handler type
                // makes this cast throw InvalidCastException.
                var connectionString = ((AbstractDataWarehouseHandler)databaseHandler).GetDataWarehouseConnectionString();

                // Streaming runs through the handler resolved from the ETL table rather than the
                // one passed in, and only its field metadata is used below.
                var queryResultStreaming = await GetQueryResultStreamingAsync(GetDatabaseHandler(etlTable), dataSource, baseQuery, cToken);

                if (queryResultStreaming is null)
                        return null;

                // Each streamed column becomes a field whose alias equals its column name, with
                // its data type and field type carried over.
                var baseFields = queryResultStreaming.FieldsData
                        .Select(s => new DataSetFieldViewModel
                        {
                                ColumnAlias = s.ColumnName,
                                ColumnName = s.ColumnName,
                                DataType = s.DataType,
                                FieldType = s.FieldType
                        }).ToList();

                // The transformations are applied over baseQuery, using the fields built above and
                // the warehouse connection string taken from the cast handler.
                return await databaseHandler.ConstructQueryByTransformations(baseQuery, dataSource, baseFields, transformations, connectionString, false, cToken);
        }

        #endregion Get base query or default

        #endregion Override methods
}
