/*
 * Serves as the base for provider-specific parameter builders, with shared value coercion by field
 * data type.
 */
using ZaldeTec.Core.Enums;
using System.Data;
using System.Linq;
namespace ZaldeTec.DataHandlers.QueryParameters.Mappers {
    public abstract class QueryParameterMapper<TSqlParameter> {
        public abstract TSqlParameter CreateMap(QueryParameter queryParameter);

        /// <summary>
        /// Convert parses numeric strings, so a Numeric "12" becomes 12L. Types other than Numeric
        /// and Decimal keep their value as is.
        /// </summary>
        protected static object GetDefaultMappedParameterValue(QueryParameter queryParameter) => queryParameter.DataType switch {
            DataSetFieldDataType.Numeric => Convert.ToInt64(queryParameter.Value),
            DataSetFieldDataType.Decimal => Convert.ToDouble(queryParameter.Value),
            _ => queryParameter.Value
        };

        /// <summary>
        /// Maps each parameter in input order.
        /// </summary>
        public TSqlParameter[] CreateMap(params QueryParameter[] queryParameters) => queryParameters.Select(CreateMap).ToArray();
    }
}
