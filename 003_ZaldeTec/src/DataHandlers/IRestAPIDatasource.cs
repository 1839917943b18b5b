/*
 * Extends IDataSource for REST API sources with table-name lookup and paged bulk extraction of
 * rows.
 */
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.DataHandlers
{
    public interface IRestAPIDataSource : IDataSource
    {
        public Task<Dictionary<string, List<string>>?> GetTableName(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null);
        /// <summary>
        /// offset and limit select which page of rows is extracted.
        /// </summary>
        public Task<QueryData> ExtractDataBulk(DataSource dataSource, int offset, int limit);
    }
}
