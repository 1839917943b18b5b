/*
 * Holds an immutable name/value/type triple for a query parameter; construction rejects null or
 * empty names and strips every "@".
 */
using ZaldeTec.Core.Enums;
namespace ZaldeTec.DataHandlers.QueryParameters {
    public readonly record struct QueryParameter {
        private static string ReplaceSpecialSymbols(string value) {
            return value.Replace("@", string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public QueryParameter(string name, object value, DataSetFieldDataType dataType) {
            // The check runs before stripping, so "@" alone passes and leaves an empty name.
            ArgumentException.ThrowIfNullOrEmpty(name);

            this.Name = ReplaceSpecialSymbols(name);
            this.Value = value;
            DataType = dataType;
        }

        public DataSetFieldDataType DataType { get; init; }
        public string Name { get; init; }
        public object Value { get; init; }
    }
}
