/*
 * Maps a query parameter to a SQL Server parameter, coercing Numeric values to Int64 and Decimal
 * values to Double through the shared base conversion.
 */
using Microsoft.Data.SqlClient;
namespace ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation {
    public sealed class MsSqlQueryParameterMapper : QueryParameterMapper<SqlParameter> {
        public override SqlParameter CreateMap(QueryParameter queryParameter) {
            return new SqlParameter(queryParameter.Name, GetDefaultMappedParameterValue(queryParameter));
        }
    }
}
