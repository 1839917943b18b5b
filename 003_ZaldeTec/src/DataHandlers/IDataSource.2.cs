/*
 * Contract that each data source handler implements. It runs a QueryBuilder against a DataSource,
 * with an optional row limit, direct-access, cache-bypass and ETL flags, and an optional user
 * name. It also converts parameters between form-field dictionaries and stored DataSourceParameter
 * lists, optionally taking previously stored parameters into account. The remaining members read
 * the schema tree, test connectivity (returning a success flag paired with an Exception), and
 * apply dataset field transformations to a base query. They also report the handler's category and
 * concrete source type, shape parameters for export, and take configuration through
 * InitializeHandler.
 */
using ZaldeTec;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers
{
    #region DataSourceIntegration
    public interface IDataSource
    {
        Task<QueryResult> GetDataSourceQueryResult(DataSource dataSource, bool isDirect, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string userName = null, CancellationToken cToken = default);
        List<ParameterWithLocalization> GetDataSourceParameters();
        Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false);
        List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null);
        Task<List<DataSourceSchemaTreeViewModel>> GetSchemaTreeAsync(DataSource dataSource, CancellationToken cToken = default);
        Task<KeyValuePair<bool, System.Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null, CancellationToken cToken = default);
        Task<QueryBuilder> ConstructQueryByTransformations(QueryBuilder baseQuery, DataSource dataSource, List<DataSetFieldViewModel> fields, List<DataSetTransformationViewModel> transformations, string connectionString = null, bool needCheck = true, CancellationToken cToken = default);
        
        DataSourceCategory DataSourceCategory { get; }
        List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters);

        Task<DataSourceType> GetConcreteDataSourceTypeAsync(DataSource dataSource, CancellationToken cToken = default);

        void InitializeHandler(DataHandlerConfig values);
    }
    #endregion
}
