/*
 * Maps a query parameter to an Npgsql parameter, with Numeric values coerced to Int64 and Decimal
 * values to Double by the base helper.
 */
using Npgsql;
namespace ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation {
    public sealed class PostgreQueryParameterMapper : QueryParameterMapper<NpgsqlParameter> {
        public override NpgsqlParameter CreateMap(QueryParameter queryParameter) {
            return new NpgsqlParameter(queryParameter.Name, GetDefaultMappedParameterValue(queryParameter));
        }
    }
}
