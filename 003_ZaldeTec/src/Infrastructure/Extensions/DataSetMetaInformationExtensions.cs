/*
 * Builds copies of data set metadata bound to another ETL table: the table-level counters and one
 * statistics object per field, with each field id translated through a source-to-target id map.
 * The top-level method sets the target table id and hands off to the table and field overloads.
 * The field overload recreates the same concrete subtype, so type-specific MinValue and MaxValue
 * carry over. Only the properties set in the initialisers are copied; every other property of the
 * new objects keeps its default.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Database.Entities.MetaInformation;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class DataSetMetaInformationExtensions
    {
        /// <summary>
        /// fieldsMapping must contain every source field's EtlTableFieldId, or the field copy
        /// throws KeyNotFoundException. Field copies keep the source order. A null
        /// DataSetTableMetaInformation throws NullReferenceException when its overload reads
        /// FieldsCount, and a null field collection makes Select throw ArgumentNullException.
        /// </summary>
        public static DataSetMetaInformation CreateCopyForOtherEtlTable(this DataSetMetaInformation metaInfo, int targetTableId, IReadOnlyDictionary<int, int> fieldsMapping)
        {
            var copy = new DataSetMetaInformation
            {
                EtlTableId = targetTableId,
                DataSetTableMetaInformation = metaInfo.DataSetTableMetaInformation.CreateCopyForOtherEtlTable(),
                DataSetFieldMetaInformations = metaInfo.DataSetFieldMetaInformations.Select(x => x.CreateCopyForOtherEtlTable(fieldsMapping)).ToList(),
            };

            return copy;
        }

        /// <summary>
        /// Copies only the two counters; the result is linked to the target table through the
        /// parent copy that holds it.
        /// </summary>
        public static DataSetTableMetaInformation CreateCopyForOtherEtlTable(this DataSetTableMetaInformation metaInfo)
        {
            var copy = new DataSetTableMetaInformation
            {
                FieldsCount = metaInfo.FieldsCount,
                RowCount = metaInfo.RowCount,
            };

            return copy;
        }

        /// <summary>
        /// Cases are tested from top to bottom, so an object that matches more than one pattern,
        /// for example through inheritance, is copied as the first type that matches.
        /// </summary>
        public static DataSetBaseFieldMetaInformation CreateCopyForOtherEtlTable(this DataSetBaseFieldMetaInformation metaInfo, IReadOnlyDictionary<int, int> fieldsMapping)
        {
            DataSetBaseFieldMetaInformation fieldMetaInfo;
            switch (metaInfo)
            {
                case BooleanFieldMetaInformation booleanFieldMetaInformation:
                    fieldMetaInfo = new BooleanFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        MinValue = booleanFieldMetaInformation.MinValue,
                        MaxValue = booleanFieldMetaInformation.MaxValue,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
                case DateTimeFieldMetaInformation dateTimeFieldMetaInformation:
                    fieldMetaInfo = new DateTimeFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        MinValue = dateTimeFieldMetaInformation.MinValue,
                        MaxValue = dateTimeFieldMetaInformation.MaxValue,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
                case DateFieldMetaInformation dateFieldMetaInformation:
                    fieldMetaInfo = new DateFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        MinValue = dateFieldMetaInformation.MinValue,
                        MaxValue = dateFieldMetaInformation.MaxValue,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
                case TimeFieldMetaInformation timeFieldMetaInformation:
                    fieldMetaInfo = new TimeFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        MinValue = timeFieldMetaInformation.MinValue,
                        MaxValue = timeFieldMetaInformation.MaxValue,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
                case DecimalFieldMetaInformation decimalFieldMetaInformation:
                    fieldMetaInfo = new DecimalFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        MinValue = decimalFieldMetaInformation.MinValue,
                        MaxValue = decimalFieldMetaInformation.MaxValue,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
                case NumericFieldMetaInformation numericFieldMetaInformation:
                    fieldMetaInfo = new NumericFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        MinValue = numericFieldMetaInformation.MinValue,
                        MaxValue = numericFieldMetaInformation.MaxValue,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
                // A subtype with no case here becomes a plain base object, which keeps the three
                // shared statistics but loses any type-specific values.
                default:
                    fieldMetaInfo = new DataSetBaseFieldMetaInformation
                    {
                        UniqueValuesCount = metaInfo.UniqueValuesCount,
                        ValuesCount = metaInfo.ValuesCount,
                        DataDensity = metaInfo.DataDensity,
                        EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId],
                    };
                    break;
            }

            return fieldMetaInfo;
        }
    }
}
