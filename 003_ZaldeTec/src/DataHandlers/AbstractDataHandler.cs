/*
 * Abstract base for data-source handlers. It holds the service dependencies that each handler
 * shares, and declares the operations that concrete handlers must supply: parameter lists,
 * connectivity checks, field and database parameter conversion, query execution,
 * transformation-based query building and export views. Error handling runs through the
 * overridable GetExceptionType, which GetBusinessException uses to turn provider errors into the
 * platform's own exception types. A handler is created with a parameterless constructor, for
 * example by Copy. InitializeHandler must then be called before any member that uses the services
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.SerializationTypes;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Core.Caching;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.Database.DbContext;


using ZaldeTec.DatabaseQueryHandlers;

using ZaldeTec.Core.QueryLogs;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.Transformations;
using ZaldeTec.Services.Etl;
using ZaldeTec.ETL.Providers;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Implements both IDataSource and IBusinessExceptionHandler, so one handler instance serves as the
/// data source for a type and also maps that type's errors.
/// </summary>
public abstract class AbstractDataHandler : IDataSource, IBusinessExceptionHandler
{
    public ZaldeTecDatabaseContext DatabaseContext { get; set; }
    protected IDataConnectionHandlerFactory DataConnectionHandlerFactory { get; set; }
    protected IDatabaseQueryHandlerFactory DatabaseQueryHandlerFactory { get; set; }
    public IQueryDataService QueryDataService { get; set; }
    protected IDashboardQueryService DashboardQueryService { get; set; }
    public IDataHandlersService DataHandlersService { get; set; }
    protected IFormulaFieldsService FormulaFieldsService { get; set; }
    protected IFormulaExpressionsService FormulaExpressionsService { get; set; }
    protected ZaldeTec.Core.Interfaces.Services.ICredentialsService CredentialsService { get; set; }
    protected FilesService FilesService { get; set; }
    protected IStringLocalizer<SharedResource> Localizer { get; set; }
    protected ILogger<DataSetsService> Logger { get; set; }
    protected ILoggerFactory LoggerFactory { get; set; }
    protected ICacheService MemoryCache { get; set; }
    /// <summary>
    /// Settings and the other properties with private setters are assigned only in
    /// InitializeHandler, so a handler that has not been initialized sees them as null.
    /// </summary>
    public DataHandlerConfig.DataHandlerSettings Settings { get; private set; }
    protected ICultureService CultureService { get; private set; }
    protected ISettingsService SettingsService { get; set; }
    protected IUsersService UsersService { get; set; }
    protected IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> DataSourceAuthenticationTypeExtractor { get; set; }
    protected IDataConfigService DataConfigService { get; set; }
    /// <summary>
    /// RequestId is copied from the config for each initialization, so a handler instance carries
    /// the id of the request it was initialized for.
    /// </summary>
    protected string RequestId { get; set; }
    protected ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; private set; }
    protected IClickhouseConnectionFactory ClickhouseConnectionFactory { get; private set; }
    protected IDbConnectionsFactory DBConnectionsFactory { get; private set; }
    protected ISubDatasetsService SubDatasetsService { get; private set; }
    protected IApplicationDataContainer ApplicationDataContainer { get; private set; }
    protected IMetaInformationService<List<LowCardinalityMetaInformationDTO>> LowCardinalityMetaInformationService { get; private set; }
    protected IDwhService DwhService { get; private set; }
    protected ITransformationFactory TransformationFactory { get; private set; }
    protected IDataSetLoadCheckable DataSetLoadChecker { get; private set; }
    protected IDwhSchemasProvider DwhSchemasProvider { get; private set; }

    
    /// <summary>
    /// Copies every dependency from the config onto the handler with plain assignments and no null
    /// checks, so a null value in the config stays null here. Calling it again overwrites all of
    /// the previous values.
    /// </summary>
    public void InitializeHandler(DataHandlerConfig values)
    {
        DatabaseContext = values.Database;
        DataConnectionHandlerFactory = values.DataConnectionHandlerFactory;
        DatabaseQueryHandlerFactory = values.DatabaseQueryHandlerFactory;
        QueryDataService = values.QueryDataService;
        DashboardQueryService = values.DashboardQueryService;
        DataHandlersService = values.DataHandlersService;
        CredentialsService = values.CredentialsService;
        FilesService = values.FilesService;        
        Localizer = values.Localizer;
        Logger = values.Logger;
        LoggerFactory = values.LoggerFactory;
        FormulaFieldsService = values.FormulaFieldsService;
        FormulaExpressionsService = values.FormulaExpressionsService;
        MemoryCache = values.MemoryCache;
        Settings = values.Settings;
        CultureService = values.CultureService;
        SettingsService = values.SettingsService;
        UsersService = values.UsersService;
        DataSourceAuthenticationTypeExtractor = values.DataSourceAuthenticationTypeExtractor;
        DataConfigService = values.DataConfigService;
        RequestId = values.RequestId;
        TraceEventsLogger = values.TraceEventsLogger;
        ClickhouseConnectionFactory = values.ClickhouseConnectionFactory;
        DBConnectionsFactory = values.DBConnectionsFactory;
        SubDatasetsService = values.SubDatasetsService;
        ApplicationDataContainer = values.ApplicationDataContainer;
        LowCardinalityMetaInformationService = values.LowCardinalityMetaInformationService;
        DwhService = values.DwhService;
        TransformationFactory = values.TransformationFactory;
        DataSetLoadChecker = values.DataSetLoadChecker;
        DwhSchemasProvider = values.DwhSchemasProvider;
    }

    internal AbstractDataHandler Copy()
    {
        // Reflection finds a public parameterless constructor on the runtime subclass. If none
        // exists, GetConstructor returns null and the Invoke call throws. The new instance has
        // none of this handler's dependencies, so it needs its own InitializeHandler call.
        return (AbstractDataHandler)GetType().GetConstructor(System.Type.EmptyTypes).Invoke(null);
    }

    public abstract DataSourceType Type { get; }

    public abstract DataSourceCategory DataSourceCategory { get; }

    /// <summary>
    /// The default ignores dataSource and returns the fixed Type as a completed task. Subclasses
    /// override it when the concrete type depends on the data source's settings.
    /// </summary>
    public virtual Task<DataSourceType> GetConcreteDataSourceTypeAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        return Task.FromResult(Type);
    }

    public abstract List<ZaldeTec.SerializationTypes.ParameterWithLocalization> GetDataSetParameters();

    /// <summary>
    /// previousParameters defaults to null, so implementations must handle a check where no earlier
    /// parameters are supplied.
    /// </summary>
    public abstract Task<KeyValuePair<bool, Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null, CancellationToken cToken = default);

    /// <summary>
    /// isNeedPassword defaults to false when callers omit it.
    /// </summary>
    public abstract Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false);

    /// <summary>
    /// Turns field values back into DataSourceParameter records. previousParameters is optional and
    /// may be null.
    /// </summary>
    public abstract List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null);

    /// <summary>
    /// maxRows is nullable, and noCache, etl and userName are optional, so callers may leave all of
    /// them at their defaults.
    /// </summary>
    public abstract Task<QueryResult> GetDataSourceQueryResult(DataSource dataSource, bool isDirect, QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string userName = null, CancellationToken cToken = default);

    public abstract List<ZaldeTec.SerializationTypes.ParameterWithLocalization> GetDataSourceParameters();

    /// <summary>
    /// The base version classifies every exception as None. With it, neither GetBusinessException
    /// overload converts anything, and both return the exception they were given.
    /// </summary>
    protected virtual SerializationTypes.Enums.ExceptionType GetExceptionType(Exception ex)
    {
        return SerializationTypes.Enums.ExceptionType.None;
    }

    /// <summary>
    /// Only when isDwh is true do unknown database, schema and table errors become a
    /// DataSetIsNotLoadedException, with a localized message and the original error kept as the
    /// inner exception. Every other case returns the original exception.
    /// </summary>
    public Exception GetBusinessException(Exception ex, bool isDwh)
    {
        var exceptionType = GetExceptionType(ex);

        // Which branch is taken depends entirely on a subclass's GetExceptionType. For example, a
        // handler that maps a missing-table error to UnknownTable gets a
        // DataSetIsNotLoadedException when isDwh is true, and the unchanged error when isDwh is
        // false.
        if (exceptionType is SerializationTypes.Enums.ExceptionType.UnknownDatabase or SerializationTypes.Enums.ExceptionType.UnknownSchema 
            or SerializationTypes.Enums.ExceptionType.UnknownTable)
        {
            if (isDwh)
            {
                // The message comes from the localizer under the
                // DataSetIsNotLoadedIntoDataWarehouse key, so its text follows the current
                // culture's resources.
                return new DataSetIsNotLoadedException(Localizer["DataSetIsNotLoadedIntoDataWarehouse"], ex);
            }
        }

        GetBusinessException(ex);

        return ex;
    }

    /// <summary>
    /// No-common-type and type-mismatch errors become an IncompatibleColumnTypesException that keeps
    /// the original message and inner exception. Any other type is returned as it is.
    /// </summary>
    protected Exception GetBusinessException(Exception ex)
    {
        var exceptionType = GetExceptionType(ex);

        // Checks the same classification as the public overload but for a different set of values.
        // A TypeMismatch therefore becomes IncompatibleColumnTypesException here, regardless of
        // any data-warehouse flag.
        if (exceptionType is SerializationTypes.Enums.ExceptionType.NoCommonType or SerializationTypes.Enums.ExceptionType.TypeMismatch)
        {
            return new IncompatibleColumnTypesException(ex.Message, ex);
        }

        return ex;
    }

    /// <summary>
    /// connectionString defaults to null and needCheck to true, so callers that omit them get the
    /// checked path without an explicit connection string.
    /// </summary>
    public abstract Task<QueryBuilder> ConstructQueryByTransformations(QueryBuilder baseQuery, DataSource dataSource, List<DataSetFieldViewModel> fields,
        List<DataSetTransformationViewModel> transformations, string connectionString = null, bool needCheck = true,
        CancellationToken cToken = default);

    /// <summary>
    /// Converts stored parameters into export views, one concrete implementation per handler type.
    /// </summary>
    public abstract List<DataSourceParameterExportView> GetDataSourceParameterForExport(
        IEnumerable<DataSourceParameter> dataSourceParameters);
}
