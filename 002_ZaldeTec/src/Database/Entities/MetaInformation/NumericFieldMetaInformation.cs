/*
 * Integer field metadata with optional long minimum and maximum.
 */
namespace ZaldeTec.Database.Entities.MetaInformation;

public class NumericFieldMetaInformation : DataSetBaseFieldMetaInformation
{
    public long? MinValue { get; set; }
    public long? MaxValue { get; set; }
}
