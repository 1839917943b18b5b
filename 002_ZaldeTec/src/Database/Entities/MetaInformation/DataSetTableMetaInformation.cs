/*
 * Table-level metadata for one dataset meta-information record: a required field count and a
 * nullable row count.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.MetaInformation;

public sealed class DataSetTableMetaInformation
{
    [Key]
    public int Id { get; set; }

    [Required]
    public int FieldsCount { get; set; }

    public long? RowCount { get; set; }

    public DataSetMetaInformation DataSetMetaInformation { get; set; }

    public int DataSetMetaInformationId { get; set; }
}
