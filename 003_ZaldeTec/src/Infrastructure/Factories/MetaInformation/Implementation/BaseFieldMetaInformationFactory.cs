/*
 * Turns one row of aggregate query results into field meta-information whose concrete type follows
 * the field's data type. For numeric, decimal, boolean, date-time, date and time fields, it reads
 * the minimum and maximum from the given column positions in the result array and converts each
 * value through the matching DbValueHelper method. Any other data type gets a plain
 * DataSetBaseFieldMetaInformation with no bounds set.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.DataHandlers.Types.Helpers;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public static class BaseFieldMetaInformationFactory
{
    public static DataSetBaseFieldMetaInformation CreateBaseFieldMetaInformation(DataSetFieldDataType fieldDataType,
        int indexMinCountColumn, int indexMaxCountColumn, object?[] result)
    {
        // A column index of -1 means that bound was not queried, and the bound stays null. Any
        // other index must lie inside result, or the array access throws. Example: a Decimal field
        // with min index 2 and max index -1 gets MinValue from result[2] converted to decimal, and
        // a null MaxValue.
        return fieldDataType switch
        {
            DataSetFieldDataType.Numeric => new NumericFieldMetaInformation
            {
                MinValue = indexMinCountColumn is not -1 ? DbValueHelper.ToInt64(result[indexMinCountColumn]) : null,
                MaxValue = indexMaxCountColumn is not -1 ? DbValueHelper.ToInt64(result[indexMaxCountColumn]) : null
            },
            DataSetFieldDataType.Decimal => new DecimalFieldMetaInformation
            {
                MinValue = indexMinCountColumn is not -1 ? DbValueHelper.ToDecimal(result[indexMinCountColumn]) : null,
                MaxValue = indexMaxCountColumn is not -1 ? DbValueHelper.ToDecimal(result[indexMaxCountColumn]) : null
            },
            DataSetFieldDataType.Boolean => new BooleanFieldMetaInformation
            {
                MinValue = indexMinCountColumn is not -1 ? DbValueHelper.ToBool(result[indexMinCountColumn]) : null,
                MaxValue = indexMaxCountColumn is not -1 ? DbValueHelper.ToBool(result[indexMaxCountColumn]) : null
            },
            DataSetFieldDataType.DateTime => new DateTimeFieldMetaInformation
            {
                MinValue = indexMinCountColumn is not -1 ? DbValueHelper.ToDateTimeUtc(result[indexMinCountColumn]) : null,
                MaxValue = indexMaxCountColumn is not -1 ? DbValueHelper.ToDateTimeUtc(result[indexMaxCountColumn]) : null
            },
            DataSetFieldDataType.Date => new DateFieldMetaInformation
            {
                MinValue = indexMinCountColumn is not -1 ? DbValueHelper.ToDateOnly(result[indexMinCountColumn]) : null,
                MaxValue = indexMaxCountColumn is not -1 ? DbValueHelper.ToDateOnly(result[indexMaxCountColumn]) : null
            },
            DataSetFieldDataType.Time => new TimeFieldMetaInformation
            {
                MinValue = indexMinCountColumn is not -1 ? DbValueHelper.ToTimeOnly(result[indexMinCountColumn]) : null,
                MaxValue = indexMaxCountColumn is not -1 ? DbValueHelper.ToTimeOnly(result[indexMaxCountColumn]) : null
            },
            _ => new DataSetBaseFieldMetaInformation()
        };
    }
}
