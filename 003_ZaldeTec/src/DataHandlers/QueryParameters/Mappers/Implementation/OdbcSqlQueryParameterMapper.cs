/*
 * Maps a query parameter to an ODBC parameter with its raw value, skipping the base class's
 * numeric conversions.
 */
using System.Data.Odbc;
namespace ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation {
    public sealed class OdbcSqlQueryParameterMapper : QueryParameterMapper<OdbcParameter> {
        public override OdbcParameter CreateMap(QueryParameter queryParameter) {
            return new OdbcParameter(queryParameter.Name, queryParameter.Value);
        }
    }
}
