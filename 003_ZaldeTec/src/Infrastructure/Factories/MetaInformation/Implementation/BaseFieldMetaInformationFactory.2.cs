/*
 * Builds a typed min/max meta-information object for one dataset field from a single row of query
 * results. The field's data type picks both the subclass and the DbValueHelper conversion, and the
 * two indexes say which cells of the row hold the minimum and the maximum.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Types.Helpers;
using ZaldeTec.Models.MetaInformation;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public static class BaseFieldMetaInformationFactory {
    public static DataSetBaseFieldMetaInformation
        CreateBaseFieldMetaInformation(DataSetFieldDataType fieldDataType,
            int indexMinCountColumn, int indexMaxCountColumn,
            object[] result) {
        
        // An index of -1 means that bound is not in the row, so it stays null instead of being
        // read. For example, with indexMinCountColumn 2 and indexMaxCountColumn -1, an Integer
        // field gets MinValue from result[2] converted by ToInt64 and a null MaxValue. Any other
        // index is used directly and must lie within result. Data types without a case here, such
        // as String, get a plain base object with no bounds.
        return fieldDataType switch {
            DataSetFieldDataType.Integer => new NumericFieldMetaInformation {
                MinValue = indexMinCountColumn == -1
                    ? null
                    : DbValueHelper.ToInt64(result[indexMinCountColumn]),
                MaxValue = indexMaxCountColumn == -1
                    ? null
                    : DbValueHelper.ToInt64(result[indexMaxCountColumn])
            },

            DataSetFieldDataType.Double => new DecimalFieldMetaInformation {
                MinValue = indexMinCountColumn == -1
                    ? null
                    : DbValueHelper.ToDecimal(result[indexMinCountColumn]),
                MaxValue = indexMaxCountColumn == -1
                    ? null
                    : DbValueHelper.ToDecimal(result[indexMaxCountColumn])
            },

            DataSetFieldDataType.Boolean => new BooleanFieldMetaInformation {
                MinValue = indexMinCountColumn == -1
                    ? null
                    : DbValueHelper.ToBool(result[indexMinCountColumn]),
                MaxValue = indexMaxCountColumn == -1
                    ? null
                    : DbValueHelper.ToBool(result[indexMaxCountColumn])
            },

            DataSetFieldDataType.DateTime => new DateTimeFieldMetaInformation {
                MinValue = indexMinCountColumn == -1
                    ? null
                    : DbValueHelper.ToDateTimeUtc(result[indexMinCountColumn]),
                MaxValue = indexMaxCountColumn == -1
                    ? null
                    : DbValueHelper.ToDateTimeUtc(result[indexMaxCountColumn])
            },

            DataSetFieldDataType.Date => new DateFieldMetaInformation {
                MinValue = indexMinCountColumn == -1
                    ? null
                    : DbValueHelper.ToDateOnly(result[indexMinCountColumn]),
                MaxValue = indexMaxCountColumn == -1
                    ? null
                    : DbValueHelper.ToDateOnly(result[indexMaxCountColumn])
            },

            DataSetFieldDataType.Time => new TimeFieldMetaInformation {
                MinValue = indexMinCountColumn == -1
                    ? null
                    : DbValueHelper.ToTimeOnly(result[indexMinCountColumn]),
                MaxValue = indexMaxCountColumn == -1
                    ? null
                    : DbValueHelper.ToTimeOnly(result[indexMaxCountColumn])
            },

            _ => new DataSetBaseFieldMetaInformation()
        };
    }
}
