/*
 * Maps a query parameter to a ClickHouse parameter. A DateOnly value becomes a DateTime at
 * midnight, and every other value passes through without numeric coercion.
 */
using ClickHouse.Client.ADO.Parameters;
namespace ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation {
    public sealed class ClickhouseSqlQueryParameterMapper : QueryParameterMapper<ClickHouseDbParameter> {
        public override ClickHouseDbParameter CreateMap(QueryParameter queryParameter) {
            var value = queryParameter.Value is DateOnly d
                ? d.ToDateTime(new TimeOnly(0, 0))
                : queryParameter.Value;
            return new ClickHouseDbParameter {
                ParameterName = queryParameter.Name,
                Value = value
            };
        }
    }
}
