/*
 * Entity holding metadata about a dataset, tied to one EtlTable by EtlTableId, with optional
 * table-level metadata and a list of per-field metadata entries.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities.MetaInformation;

/// <summary>
/// Метаинформация о датасете, привязанном к DataSetTable
/// </summary>
public sealed class DataSetMetaInformation
{
    [Key]
    public int Id { get; set; }

    public int EtlTableId { get; set; }

    public EtlTable? EtlTable { get; set; }

    public DataSetTableMetaInformation? DataSetTableMetaInformation { get; set; }

    /// <summary>
    /// Starts as an empty list, so field entries can be added without a null check; entries may be
    /// any subclass such as BooleanFieldMetaInformation.
    /// </summary>
    public List<DataSetBaseFieldMetaInformation> DataSetFieldMetaInformations { get; set; } = [];
}
