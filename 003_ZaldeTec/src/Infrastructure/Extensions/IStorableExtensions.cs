using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extensions over IStorable that build, check and delete the shadow tables used to link two
/// datasets by a model relationship.
/// </summary>
public static class IStorableExtensions
{
    /// <summary>
    /// Create <see cref="ShadowTableInfo"/> info for search model relationship between two dataset field
    /// </summary>
    /// <param name="storable">Storage</param>
    /// <param name="leftField"><see cref="DataSetField"/>Left field</param>
    /// <param name="rightField"><see cref="DataSetField"/>Right field</param>
    /// <param name="applicationId">Application Id</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Information about shadow table</returns>
    public static async Task<ShadowTableInfo> CreateModelRelationshipShadowTableInfoAsync(this IStorable storable, DataSetField leftField, DataSetField rightField, int applicationId,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(leftField, nameof(leftField));
        ArgumentNullException.ThrowIfNull(rightField, nameof(rightField));

        // A field's EtlTableId serves as its dataset id, both here and in the shadow table id
        // below.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftField.EtlTableId, IdentifierType.Undefined, nameof(leftField) + "." + nameof(EtlTableField.EtlTableId), nameof(CreateModelRelationshipShadowTableInfoAsync));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightField.EtlTableId, IdentifierType.Undefined, nameof(rightField) + "." + nameof(EtlTableField.EtlTableId), nameof(CreateModelRelationshipShadowTableInfoAsync));

        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Undefined, nameof(applicationId), nameof(CreateModelRelationshipShadowTableInfoAsync));

        // The left column is resolved before the right one. Both are passed on in left, right
        // order.
        var leftColumn = await storable.CreateColumnInfoByDataSetFieldAsync(leftField, cToken: cToken);
        var rightColumn = await storable.CreateColumnInfoByDataSetFieldAsync(rightField, cToken: cToken);

        // The id is computed from the two dataset ids and the application id, so the same inputs
        // always map to the same shadow table id.
        var shadowTableId = EtlNamingHelper.ComputeModelRelationshipShadowTableId(leftField.EtlTableId, rightField.EtlTableId, applicationId);
        var shadowTableDescriptor = await storable.CreateRelationshipShadowTableAsync(leftColumn, rightColumn, shadowTableId, cToken);

        // Only the database, table and column names from the descriptor are returned.
        var shadowTableInfo = new ShadowTableInfo
        {
            DatabaseName = shadowTableDescriptor.DatabaseName,
            TableName = shadowTableDescriptor.TableName,
            ColumnName = shadowTableDescriptor.ColumnName,
        };
        return shadowTableInfo;
    }

    /// <summary>
    /// Create <see cref="ColumnInfoForShadowTable"/> info by data set's or user's field
    /// </summary>
    /// <param name="storable">Storage</param>
    /// <param name="dataSetField">Data set's field</param>
    /// <param name="schemaName">Schema name of field's table</param>
    /// <param name="tableName">Name of field's table</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Column information. Can be used by other services, such as the service for creating shadow tables/views</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static async Task<ColumnInfoForShadowTable> CreateColumnInfoByDataSetFieldAsync(this IStorable storable, DataSetField dataSetField, string? schemaName = null, string? tableName = null,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSetField, nameof(dataSetField));

        // A null or whitespace schema name falls back to the storage schema of the field's ETL
        // table. Supplying a name skips that storage lookup.
        var schemaNameValue = schemaName;
        if (string.IsNullOrWhiteSpace(schemaName))
        {
            schemaNameValue = await storable.GetEtlTableStorageSchemaNameAsync(dataSetField.EtlTableId, cToken: cToken).ConfigureAwait(false);
        }

        // A blank table name falls back to the DataSet table name derived from EtlTableId.
        var tableNameValue = string.IsNullOrWhiteSpace(tableName)
            ? DwhTableNameHelper.GetEtlTableName<DataSet>(dataSetField.EtlTableId)
            : tableName;
        // The column is addressed by the field's ColumnAlias and keeps its DataType.
        var columnInfo = new ColumnInfoForShadowTable(schemaNameValue, tableNameValue, dataSetField.ColumnAlias, dataSetField.DataType);
        return columnInfo;
    }

    /// <summary>
    /// Create <see cref="ShadowTableInfo"/> info for search model relationship between two columns
    /// </summary>
    /// <param name="storable">Storage</param>
    /// <param name="leftColumn">Left column</param>
    /// <param name="leftDataSetId">Left column's table's data set's id</param>
    /// <param name="rightColumn">right column</param>
    /// <param name="rightDataSetId">Right column's table's data set's id</param>
    /// <param name="applicationId">Application Id</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Information about shadow column</returns>
    public static async Task<ShadowTableInfo> CreateModelRelationshipShadowTableInfoAsync(this IStorable storable, ColumnInfoForShadowTable leftColumn, int leftDataSetId, ColumnInfoForShadowTable rightColumn,
        int rightDataSetId, int applicationId, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(leftColumn, nameof(leftColumn));
        ArgumentNullException.ThrowIfNull(rightColumn, nameof(rightColumn));

        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftDataSetId, IdentifierType.Undefined, nameof(leftDataSetId), nameof(CreateModelRelationshipShadowTableInfoAsync));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightDataSetId, IdentifierType.Undefined, nameof(rightDataSetId), nameof(CreateModelRelationshipShadowTableInfoAsync));

        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Undefined, nameof(applicationId), nameof(CreateModelRelationshipShadowTableInfoAsync));

        // This is the same id computation as the field-based overload. Passing the fields'
        // EtlTableId values here gives the same shadow table id.
        var shadowTableId = EtlNamingHelper.ComputeModelRelationshipShadowTableId(leftDataSetId, rightDataSetId, applicationId);
        var shadowTableDescriptor = await storable.CreateRelationshipShadowTableAsync(leftColumn, rightColumn, shadowTableId, cToken);

        var shadowTableInfo = new ShadowTableInfo
        {
            DatabaseName = shadowTableDescriptor.DatabaseName,
            TableName = shadowTableDescriptor.TableName,
            ColumnName = shadowTableDescriptor.ColumnName,
        };
        return shadowTableInfo;
    }

    /// <summary>
    /// Delete exists shadow table
    /// </summary>
    /// <param name="shadowTableInfo">Shadow table information</param>
    /// <param name="needDeleteEmptyDatabaseSchema">Now is shadow table was in physical database's schema, if this flag was <see langword="true"/> and schema got empty after deletion the shadow table, schema will be removed also</param>
    /// <param name="cToken">Cancellation token</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public static Task DeleteShadowTableAsync(this IStorable storable, ShadowTableInfo shadowTableInfo, bool needDeleteEmptyDatabaseSchema = false, CancellationToken cToken = default)
    {
        // Deletion needs only the database and table names. ColumnName is not checked.
        ArgumentNullException.ThrowIfNull(shadowTableInfo, nameof(shadowTableInfo));
        ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableInfo.DatabaseName, nameof(shadowTableInfo.DatabaseName));
        ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableInfo.TableName, nameof(shadowTableInfo.TableName));

        // The task is returned without awaiting it. Argument errors therefore throw at call time,
        // while storage errors surface when the caller awaits.
        return storable.DeleteDataWarehouseTableAsync(shadowTableInfo.DatabaseName, shadowTableInfo.TableName, needDeleteEmptyDatabaseSchema, cToken);
    }

    /// <summary>
    /// Delete exists shadow table
    /// </summary>
    /// <param name="shadowTableDescriptor">Shadow table description</param>
    /// <param name="needDeleteEmptyDatabaseSchema">Now is shadow table was in physical database's schema, if this flag was <see langword="true"/> and schema got empty after deletion the shadow table, schema will be removed also</param>
    /// <param name="cToken">Cancellation token</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public static Task DeleteShadowTableAsync(this IStorable storable, ShadowTableDescriptor shadowTableDescriptor, bool needDeleteEmptyDatabaseSchema = false, CancellationToken cToken = default)
    {
        // These are the same checks as the ShadowTableInfo overload, applied to the descriptor.
        ArgumentNullException.ThrowIfNull(shadowTableDescriptor, nameof(shadowTableDescriptor));
        ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableDescriptor.DatabaseName, nameof(shadowTableDescriptor.DatabaseName));
        ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableDescriptor.TableName, nameof(shadowTableDescriptor.TableName));

        return storable.DeleteDataWarehouseTableAsync(shadowTableDescriptor.DatabaseName, shadowTableDescriptor.TableName, needDeleteEmptyDatabaseSchema, cToken);
    }

    /// <summary>
    /// Check the possibly of creation shadow table for relationship between fields
    /// </summary>
    /// <param name="leftField"><see cref="DataSetField"/>Left field</param>
    /// <param name="rightField"><see cref="DataSetField"/>Right field</param>
    /// <param name="cToken">Cancellation token</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public static async Task<bool> CheckPossibilityCreationRelationshipShadowTableAsync(this IStorable storable, DataSetField leftField, DataSetField rightField, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(leftField, nameof(leftField));
        ArgumentNullException.ThrowIfNull(rightField, nameof(rightField));

        ArgumentNullException.ThrowIfNull(rightField.DataSet, $"{nameof(rightField)}.{nameof(rightField.DataSet)}");
        ArgumentNullException.ThrowIfNull(rightField.DataSet, $"{nameof(rightField)}.{nameof(rightField.DataSet)}");

#pragma warning disable CA1062 // Validate arguments of public methods
        // Load state is checked with the optional transformation and query checks left off.
        var result = await storable.CheckDataSetLoadedAsync(leftField.DataSet, cToken: cToken).ConfigureAwait(false); 
#pragma warning restore CA1062 // Validate arguments of public methods
        // The right dataset is checked only if the left one is loaded. A false result can come
        // from either side.
        if (result)
        {
            result = await storable.CheckDataSetLoadedAsync(rightField.DataSet, cToken: cToken).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Checking if a dataset is valid for creating a shadow relation
    /// </summary>
    /// <param name="dataSet"><see cref="DataSet"/> to check</param>
    /// <returns><see langword="true"/> if data set is valid; otherwise <see langword="false"/></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static bool IsDataSetValidForCreationShadowRelationship(this IStorable storable, DataSet dataSet)
    {
        ArgumentNullException.ThrowIfNull(dataSet, nameof(dataSet));
        ArgumentNullException.ThrowIfNull(dataSet.DataSource, $"{nameof(dataSet)}.{nameof(dataSet.DataSource)}");

        // Only non-direct datasets qualify. A direct dataset always gives false.
        return !dataSet.IsDirect;
    }
}
