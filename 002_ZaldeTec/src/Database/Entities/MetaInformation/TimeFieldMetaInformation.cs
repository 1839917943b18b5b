/*
 * Time-of-day field metadata with optional minimum and maximum values.
 */
namespace ZaldeTec.Database.Entities.MetaInformation;

public class TimeFieldMetaInformation : DataSetBaseFieldMetaInformation
{
    public TimeOnly? MinValue { get; set; }
    public TimeOnly? MaxValue { get; set; }
}
