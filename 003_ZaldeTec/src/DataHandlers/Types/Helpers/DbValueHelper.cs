/*
 * Converts database values to nullable CLR types, returning null for both null and DBNull and
 * otherwise using Convert, which throws on unconvertible input.
 */
using System;
using System.Runtime.CompilerServices;
namespace ZaldeTec.DataHandlers.Types.Helpers {
    public static class DbValueHelper {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNull(object v)
          => v is null || v is DBNull;

        public static long? ToInt64(object v) {
            if (IsNull(v)) {
                return null;
            }

            return Convert.ToInt64(v);
        }

        public static int? ToInt32(object v) {
            return IsNull(v) ? null : Convert.ToInt32(v);
        }

        public static double? ToDouble(object v) {
            return IsNull(v) ? null : Convert.ToDouble(v);
        }

        public static decimal? ToDecimal(object v) {
            return IsNull(v) ? null : Convert.ToDecimal(v);
        }

        public static bool? ToBool(object v) {
            return IsNull(v) ? null : Convert.ToBoolean(v);
        }

        /// <summary>
        /// A DateTime of Unspecified kind is relabelled as UTC without shifting its clock value.
        /// Local and UTC values are returned as they are.
        /// </summary>
        public static DateTime? ToDateTimeUtc(object v) {
            if (IsNull(v)) {
                return null;
            }
            
            var dt = Convert.ToDateTime(v);
            return dt.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                : dt;
        }

        /// <summary>
        /// Both date and time parts come from ToDateTimeUtc, so null inputs propagate and
        /// Unspecified values are read as UTC.
        /// </summary>
        public static DateOnly? ToDateOnly(object v)
            => ToDateTimeUtc(v) is DateTime dt ? DateOnly.FromDateTime(dt) : null;

        public static TimeOnly? ToTimeOnly(object v)
            => ToDateTimeUtc(v) is DateTime dt ? TimeOnly.FromDateTime(dt) : null;
    }
}
