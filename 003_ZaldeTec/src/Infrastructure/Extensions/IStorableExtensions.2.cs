/*
 * Extension methods on IStorable that create, check and delete the shadow tables backing model
 * relationships between data sets. The DataSetField overload of
 * CreateModelRelationshipShadowTableInfoAsync resolves each field to a column description through
 * CreateColumnInfoByDataSetFieldAsync. It builds the table name from both EtlTableIds and the
 * application id, then has the storage create the table. The column-based overload skips the field
 * resolution and takes the data set ids directly. Both copy the returned descriptor's database,
 * table and column names into a ShadowTableInfo. The two DeleteShadowTableAsync overloads check
 * the names and forward to the same data warehouse delete.
 */
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ModelRelationships;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class IStorableExtensions
    {
        /// <summary>
        /// Builds the relationship shadow table from two fields whose EtlTableId identifies their
        /// data sets.
        /// </summary>
        public static async Task<ShadowTableInfo> CreateModelRelationshipShadowTableInfoAsync(this IStorable storable,
            DataSetField leftField,
            DataSetField rightField,
            int applicationId,
            CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(leftField);
            ArgumentNullException.ThrowIfNull(rightField);
            // All ids are checked before any storage call, so a bad id fails without creating
            // columns or tables.
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftField.EtlTableId, IdentifierType.Application, "leftField.EtlTableId", nameof(CreateModelRelationshipShadowTableInfoAsync));
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightField.EtlTableId, IdentifierType.Application, "rightField.EtlTableId", nameof(CreateModelRelationshipShadowTableInfoAsync));
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Application, nameof(applicationId), nameof(CreateModelRelationshipShadowTableInfoAsync));
            // The left column is resolved before the right one, and neither passes a schema or
            // table name, so both are derived from the field's EtlTableId.
            var leftColumn = await storable.CreateColumnInfoByDataSetFieldAsync(leftField, cToken: cToken);
            var rightColumn = await storable.CreateColumnInfoByDataSetFieldAsync(rightField, cToken: cToken);
            var relationshipShadowTableName = EtlNamingHelper.ComputeModelRelationshipShadowTableId(leftField.EtlTableId, rightField.EtlTableId, applicationId);
            var descriptor = await storable.CreateRelationshipShadowTableAsync(leftColumn, rightColumn, relationshipShadowTableName, cToken);
            return new ShadowTableInfo
            {
                DatabaseName = descriptor.DatabaseName,
                TableName = descriptor.TableName,
                ColumnName = descriptor.ColumnName
            };
        }

        public static async Task<ColumnInfoForShadowTable> CreateColumnInfoByDataSetFieldAsync(this IStorable storable,
            DataSetField dataSetField,
            string schemaName = default(string),
            string tableName = default(string),
            CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(dataSetField);
            // A null or blank schemaName triggers an asynchronous storage lookup by the field's
            // EtlTableId; a supplied name is used as given without that call.
            var schemaNameOfTargetTable = string.IsNullOrWhiteSpace(schemaName) ? await storable.GetEtlTableStorageSchemaNameAsync(dataSetField.EtlTableId, cToken) : schemaName;
            // A null or blank tableName is computed locally from the EtlTableId with no storage
            // call.
            var tableNameOfTargetTable = string.IsNullOrWhiteSpace(tableName) ? DwhTableNameHelper.GetEtlTableName<DataSet>(dataSetField.EtlTableId) : tableName;
            // The column is identified by the field's ColumnAlias together with its DataType.
            return new ColumnInfoForShadowTable(schemaNameOfTargetTable,
                tableNameOfTargetTable,
                dataSetField.ColumnAlias,
                dataSetField.DataType);
        }


        /// <summary>
        /// For callers that already hold column descriptions; the data set ids passed here replace
        /// the EtlTableIds used by the field-based overload when naming the table.
        /// </summary>
        public static async Task<ShadowTableInfo> CreateModelRelationshipShadowTableInfoAsync(this IStorable storable,
            ColumnInfoForShadowTable leftColumn,
            int leftDataSetId,
            ColumnInfoForShadowTable rightColumn,
            int rightDataSetId,
            int applicationId,
            CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(leftColumn);
            ArgumentNullException.ThrowIfNull(rightColumn);
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftDataSetId, IdentifierType.Application, nameof(leftDataSetId), nameof(CreateModelRelationshipShadowTableInfoAsync));
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightDataSetId, IdentifierType.Application, nameof(rightDataSetId), nameof(CreateModelRelationshipShadowTableInfoAsync));
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Application, nameof(applicationId), nameof(CreateModelRelationshipShadowTableInfoAsync));

            var relationshipShadowTableName = EtlNamingHelper.ComputeModelRelationshipShadowTableId(leftDataSetId, rightDataSetId, applicationId);
            var descriptor = await storable.CreateRelationshipShadowTableAsync(leftColumn, rightColumn, relationshipShadowTableName, cToken);
            return new ShadowTableInfo
            {
                DatabaseName = descriptor.DatabaseName,
                TableName = descriptor.TableName,
                ColumnName = descriptor.ColumnName
            };
        }

        /// <summary>
        /// Returns the storage task directly without awaiting it. ColumnName is not required, since
        /// deletion works on the whole table identified by database and table name.
        /// </summary>
        public static Task DeleteShadowTableAsync(this IStorable storable,
            ShadowTableInfo shadowTableInfo,
            bool needDeleteEmptyDatabaseSchema = false,
            CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(shadowTableInfo);
            ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableInfo.DatabaseName);
            ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableInfo.TableName);
            return storable.DeleteDataWarehouseTableAsync(shadowTableInfo.DatabaseName, shadowTableInfo.TableName, needDeleteEmptyDatabaseSchema, cToken);
        }

        /// <summary>
        /// Same delete as the ShadowTableInfo overload, taking the descriptor returned by table
        /// creation.
        /// </summary>
        public static Task DeleteShadowTableAsync(this IStorable storable,
            ShadowTableDescriptor shadowTableDescriptor,
            bool needDeleteEmptyDatabaseSchema = false,
            CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(shadowTableDescriptor);
            ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableDescriptor.DatabaseName);
            ArgumentException.ThrowIfNullOrWhiteSpace(shadowTableDescriptor.TableName);
            return storable.DeleteDataWarehouseTableAsync(shadowTableDescriptor.DatabaseName, shadowTableDescriptor.TableName, needDeleteEmptyDatabaseSchema, cToken);
        }

        public static async Task<bool> CheckPossibilityCreationRelationshipShadowTableAsync(this IStorable storable,
            DataSetField leftField,
            DataSetField rightField,
            CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(leftField);
            ArgumentNullException.ThrowIfNull(rightField);
            ArgumentNullException.ThrowIfNull(rightField.DataSet);
            ArgumentNullException.ThrowIfNull(rightField.DataSet);
            // The right data set is checked only when the left one is loaded, so the result is
            // true only if both are.
            bool isPossible = await storable.CheckDataSetLoadedAsync(leftField.DataSet, false, false, cToken);
            if (isPossible)
            {
                isPossible = await storable.CheckDataSetLoadedAsync(rightField.DataSet, false, false, cToken);
            }
            return isPossible;
        }

        /// <summary>
        /// DataSource must be present even though it does not affect the answer; only data sets
        /// that are not direct qualify.
        /// </summary>
        public static bool IsDataSetValidForCreationShadowRelationship(this IStorable storable, DataSet dataSet)
        {
            ArgumentNullException.ThrowIfNull(dataSet);
            ArgumentNullException.ThrowIfNull(dataSet.DataSource);
            return !dataSet.IsDirect;
        }
    }
}
