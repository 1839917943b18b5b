/*
 * Abstract base entity for one column of an ETL table, linked by EtlTableId, holding the column
 * name, its alias and the data-set field type.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Models.ETL;

public abstract class EtlTableField
{
    [Key]
    public int Id { get; set; }

    public int EtlTableId { get; set; }

    public string ColumnName { get; set; }

    public string ColumnAlias { get; set; }

    public DataSetFieldDataType DataType { get; set; }
}
