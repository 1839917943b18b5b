/*
 * Gives the value range of a ClickHouse integer type found anywhere in the type string, so
 * wrappers such as "Nullable(UInt8)" still match.
 */
using System;
namespace ZaldeTec.DataHandlers.Types.Helpers.ClickHouse {
    public static class ClickHouseTypeBoundsMapper {
        public static (long Min, ulong Max) GetIntegerBounds(string clickhouseIntegerType) =>
            clickhouseIntegerType switch {
                var type when type.Contains("UInt8") => ((long Min, ulong Max))(0, 255ul),
                var type when type.Contains("UInt16") => ((long Min, ulong Max))(0, 65535ul),
                var type when type.Contains("UInt32") => ((long Min, ulong Max))(0, 4294967295ul),
                var type when type.Contains("UInt64") => ((long Min, ulong Max))(0, 18446744073709551615ul),
                var type when type.Contains("Int8") => ((long Min, ulong Max))(-128, 127ul),
                var type when type.Contains(nameof(Int16)) => ((long Min, ulong Max))(-32768, 32767ul),
                var type when type.Contains(nameof(Int32)) => ((long Min, ulong Max))(-2147483648, 2147483647ul),
                var type when type.Contains(nameof(Int64)) => ((long Min, ulong Max))(-9223372036854775808, 9223372036854775807ul),
                _ => throw new ArgumentException($"Realization for '{clickhouseIntegerType}' is not present", nameof(clickhouseIntegerType))
            };
    }
}
