/*
 * Builds a copy of a data set's statistics for a different ETL table. The top-level method sets
 * the new table id, copies the table-level counts, and copies each field entry with its field id
 * translated through a source-to-target map. Field entries go through a type switch, so each known
 * field kind keeps its own MinValue and MaxValue. Any other kind comes back as a plain base entry
 * holding only the shared counts and density. The results are new objects, and the source metadata
 * is not modified.
 */
using ZaldeTec.Models.MetaInformation;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DataSetMetaInformationExtensions
{
    /// <summary>
    /// fieldsMapping must map every source field id in DataSetFieldMetaInformations to its id in
    /// the target table. One missing key makes the indexer throw KeyNotFoundException, and no copy
    /// is returned. The field list keeps the source order, and an empty list gives an empty copy.
    /// </summary>
    public static DataSetMetaInformation CreateCopyForOtherEtlTable(this DataSetMetaInformation metaInfo,
        int targetTableId, IReadOnlyDictionary<int, int> fieldsMapping)
    {
        return new DataSetMetaInformation
        {
            EtlTableId = targetTableId,
            DataSetTableMetaInformation = CreateCopyForOtherEtlTable(metaInfo.DataSetTableMetaInformation),
            DataSetFieldMetaInformations = metaInfo.DataSetFieldMetaInformations
                .Select(x => CreateCopyForOtherEtlTable(x, fieldsMapping)).ToList()
        };
    }

    /// <summary>
    /// Only FieldsCount and RowCount carry over; the table copy holds no ids, so it needs no
    /// mapping.
    /// </summary>
    public static DataSetTableMetaInformation CreateCopyForOtherEtlTable(this DataSetTableMetaInformation metaInfo)
    {
        return new DataSetTableMetaInformation
        {
            FieldsCount = metaInfo.FieldsCount,
            RowCount = metaInfo.RowCount
        };
    }

    public static DataSetBaseFieldMetaInformation CreateCopyForOtherEtlTable(
        this DataSetBaseFieldMetaInformation metaInfo, IReadOnlyDictionary<int, int> fieldsMapping)
    {
        // Arms are tried from top to bottom, and the first type match wins. For example, a
        // NumericFieldMetaInformation with field id 7 and a mapping of 7→12 returns a new numeric
        // entry with the same counts, density and bounds, and with EtlTableFieldId 12. A field
        // subtype with no arm here falls to the last arm and loses its bounds.
        return metaInfo switch
        {
            BooleanFieldMetaInformation boIns => new BooleanFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                MinValue = boIns.MinValue,
                MaxValue = boIns.MaxValue,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            },
            DateTimeFieldMetaInformation dtIns => new DateTimeFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                MinValue = dtIns.MinValue,
                MaxValue = dtIns.MaxValue,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            },
            DateFieldMetaInformation dIns => new DateFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                MinValue = dIns.MinValue,
                MaxValue = dIns.MaxValue,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            },
            TimeFieldMetaInformation tIns => new TimeFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                MinValue = tIns.MinValue,
                MaxValue = tIns.MaxValue,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            },
            DecimalFieldMetaInformation deIns => new DecimalFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                MinValue = deIns.MinValue,
                MaxValue = deIns.MaxValue,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            },
            NumericFieldMetaInformation nIns => new NumericFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                MinValue = nIns.MinValue,
                MaxValue = nIns.MaxValue,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            },
            _ => new DataSetBaseFieldMetaInformation
            {
                UniqueValuesCount = metaInfo.UniqueValuesCount,
                ValuesCount = metaInfo.ValuesCount,
                DataDensity = metaInfo.DataDensity,
                EtlTableFieldId = fieldsMapping[metaInfo.EtlTableFieldId]
            }
        };
    }
}
