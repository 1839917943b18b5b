/*
 * Date-time field metadata with optional minimum and maximum values.
 */
namespace ZaldeTec.Database.Entities.MetaInformation;

public class DateTimeFieldMetaInformation : DataSetBaseFieldMetaInformation
{
    public DateTime? MinValue { get; set; }
    public DateTime? MaxValue { get; set; }
}
