/*
 * Classifies a config item's properties by DataType: IsDate accepts both DateTime and Date, while
 * IsString accepts only String.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class DataConfigItemPropertiesExtensions
{
    public static bool IsDate(this DataConfigItemProperties measure)
    {
        // measure must not be null, since its DataType is read without a null check.
        return measure.DataType is 
            DataSetFieldDataType.DateTime or DataSetFieldDataType.Date;
    }

    public static bool IsString(this DataConfigItemProperties measure)
    {
        return measure.DataType is
          DataSetFieldDataType.String;
    }
}
