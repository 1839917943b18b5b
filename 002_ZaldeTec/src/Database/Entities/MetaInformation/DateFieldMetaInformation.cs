/*
 * Date field metadata with optional minimum and maximum values.
 */
namespace ZaldeTec.Database.Entities.MetaInformation;

public class DateFieldMetaInformation : DataSetBaseFieldMetaInformation
{
    public DateOnly? MinValue { get; set; }
    public DateOnly? MaxValue { get; set; }
}
