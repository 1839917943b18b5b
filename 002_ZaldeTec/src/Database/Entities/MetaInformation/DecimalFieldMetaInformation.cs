/*
 * Decimal field metadata with optional minimum and maximum values.
 */
namespace ZaldeTec.Database.Entities.MetaInformation;

public class DecimalFieldMetaInformation : DataSetBaseFieldMetaInformation
{
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
}
