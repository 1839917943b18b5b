/*
 * REST source contract: GetTableName maps field parameters, optionally with earlier parameters, to
 * lists of names, and ExtractDataBulk pages rows by offset and limit.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.Core.Models.FileManager;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers;

public interface IRestAPIDataSource : IDataSource
{
	Task<Dictionary<string, List<string>>> GetTableName(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null);
	Task<QueryData> ExtractDataBulk(DataSource dataSource, int offset, int limit);
}
