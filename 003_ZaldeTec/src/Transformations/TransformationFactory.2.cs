/*
 * Turns a transformation view model into the matching transformation object and chooses the
 * context type each one needs. For single steps, CreateTransformation first settles the connection
 * string and resets the union/join counter. When a data source is given, it also asks the
 * authentication-type extractor whether Kerberos trusted authentication applies. These results are
 * kept in public properties on the factory and passed into the new context. Fill steps pick a
 * database-specific class from the handler type. CreateTransformationPack picks a pack class from
 * the first entry's type and uses the default connection string directly.
 */
namespace ZaldeTec.Transformations;

using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using Microsoft.Extensions.Options;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.ViewModels.DataSet;

public sealed class TransformationFactory : ITransformationFactory
{
    /// <summary>
    /// These are set on each CreateTransformation call and read into the contexts it builds, so an
    /// instance carries the values of its most recent call.
    /// </summary>
    public int UnionJoinCounter { get; set; }
    public string? ConnectionString { get; set; }
    public bool KerberosFlow { get; set; }

    /// <summary>
    /// The options value is read once in the constructor and handed only to the transpose
    /// transformation.
    /// </summary>
    private QueryConstructionSettings QueryConstructionSettings { get; set; }
    private IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> DataSourceAuthenticationTypeExtractor { get; set; }

    private ZaldeTecDatabaseContext DbContext { get; set; }

    public TransformationFactory(
        IOptions<QueryConstructionSettings> queryConstructionSettings,
        IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> dataSourceAuthenticationTypeExtractor,
        ZaldeTecDatabaseContext dbContext)
    {
        DataSourceAuthenticationTypeExtractor = dataSourceAuthenticationTypeExtractor;
        DbContext = dbContext;
        QueryConstructionSettings = queryConstructionSettings.Value;
    }

    /// <summary>
    /// Reads the data source's authentication type for a read process; the result is true only for
    /// KerberosTrusted.
    /// </summary>
    private async Task<bool> GetKerberosFlowAsync(Models.DataSource dataSource, CancellationToken cToken = default)
    {
        var extractorParams = new DataSourceExternalServicesOptionsDto(dataSource, ProcessType.Read);
        return await DataSourceAuthenticationTypeExtractor.GetAuthenticationType(extractorParams, cToken)
            == ExternalServiceAuthenticationType.KerberosTrusted;
    }

    /// <summary>
    /// Returns null for types that have no case below. When dataSource is given, it decides both
    /// the connection string rule and the Kerberos flag.
    /// </summary>
    public async Task<ITransformation?> CreateTransformation(
        AbstractDatabaseHandler dbHandler,
        List<DataSetFieldViewModel> fields,
        DataSetTransformationViewModel transformationViewModel,
        Models.DataSource? dataSource = null,
        string? defaultConnectionString = null)
    {
        // Data-warehouse handlers use their own connection string unless the data source is a
        // query source. For example, any query source ends with defaultConnectionString, and so
        // does a non-query source with a warehouse handler whose string is empty.
        if (dataSource is null || dataSource.Category != DataSourceCategory.Query)
        {
            if (dbHandler is AbstractDataWarehouseHandler dwDbHandler)
            {
                ConnectionString = dwDbHandler.GetDataWarehouseConnectionString();
                // An empty or null warehouse string falls back to the default, which may itself be
                // null.
                if (String.IsNullOrEmpty(ConnectionString))
                {
                    ConnectionString = defaultConnectionString;
                }
            }
            else
            {
                ConnectionString = defaultConnectionString;
            }
        }
        else
        {
            ConnectionString = defaultConnectionString;
        }

        // The counter is reset on every call, so the join and union contexts built below always
        // receive 0.
        UnionJoinCounter = 0;

        // Without a data source, the Kerberos flag is not recomputed and keeps the value set by an
        // earlier call on this instance.
        if (dataSource != null)
        {
            KerberosFlow = await GetKerberosFlowAsync(dataSource);
        }

        // Each case wraps the same handler, fields and view model in the context its class needs,
        // which adds a data source, a connection, the Kerberos flag or the union/join counter.
        switch (transformationViewModel.TransformationType)
        {
            case DataSetTransformationType.change_type:
                // Type changes get the data source alongside the connection string.
                return new ChangeTypeTransformation(new TransformationContextWithDataSource(dbHandler, fields, transformationViewModel,
                    ConnectionString, dataSource));
            case DataSetTransformationType.replace:
                return new ReplaceTransformation(new TransformationContextWithConnection(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.extraction:
                return new ExtractionTransformation(new TransformationContextWithConnection(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            // This case and the following ones up to group_by use the plain base context.
            case DataSetTransformationType.sort:
                return new SortTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.filter:
                return new FilterTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.geojson:
                return new GeoJsonTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.delete_other:
                return new DeleteOtherTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.delete:
                return new DeleteTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.duplicate:
                return new DuplicateTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.letter_case:
                return new LetterCaseTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.rename:
                return new RenameTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.split:
                return new SplitTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.unsplit:
                return new UnsplitTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.unique:
                return new UniqueTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.unpivot:
                return new UnpivotTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            case DataSetTransformationType.group_by:
                return new GroupByTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            // Fill has handler-specific classes; the type checks run in order, and any other
            // handler gets the generic FillTransformation.
            case DataSetTransformationType.fill:
                if (dbHandler is ApacheHiveDataHandler)
                {
                    return new FillTransformationApache(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                        ConnectionString));
                }
                if (dbHandler is ClickhouseDataHandler)
                {
                    return new FillTransformationClickhouse(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                        ConnectionString));
                }
                if (dbHandler is OracleDataHandler)
                {
                    return new FillTransformationOracle(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                        ConnectionString));
                }
                return new FillTransformation(new BaseTransformationContext(dbHandler, fields, transformationViewModel,
                    ConnectionString));
            // Header, rows, calculated column and transpose receive the Kerberos flag, which
            // CalculatedColumnTransformation passes to the database check of its built query.
            case DataSetTransformationType.header:
                return new HeaderTransformation(new TransformationContextWithKerberosFlow(dbHandler, fields, transformationViewModel,
                    ConnectionString, KerberosFlow));
            case DataSetTransformationType.rows:
                return new RowsTransformation(new TransformationContextWithKerberosFlow(dbHandler, fields, transformationViewModel,
                    ConnectionString, KerberosFlow));
            case DataSetTransformationType.calculated_column:
                return new CalculatedColumnTransformation(new TransformationContextWithKerberosFlow(dbHandler, fields, transformationViewModel,
                    ConnectionString, KerberosFlow));
            case DataSetTransformationType.transpose:
                // Transpose is the only step that also takes the query construction settings.
                return new TransposeTransformation(QueryConstructionSettings, new TransformationContextWithKerberosFlow(dbHandler, fields, transformationViewModel,
                    ConnectionString, KerberosFlow));
            // Join and union share the context with the data source and the counter, which is 0
            // here after the reset above.
            case DataSetTransformationType.join:
                return new JoinTransformation(new TransformationContextWithUnionJoin(dbHandler, fields, transformationViewModel,
                    ConnectionString, dataSource, UnionJoinCounter));
            case DataSetTransformationType.union:
                return new UnionTransformation(new TransformationContextWithUnionJoin(dbHandler, fields, transformationViewModel,
                    ConnectionString, dataSource, UnionJoinCounter));
            default:
                // An unknown type gives null rather than an exception.
                return null;
        }
    }

    /// <summary>
    /// Builds one transformation for a whole pack, chosen only by the first entry's type; First
    /// throws on an empty list.
    /// </summary>
    public ITransformation? CreateTransformationPack(
        AbstractDatabaseHandler dbHandler,
        List<DataSetFieldViewModel> fields,
        List<DataSetTransformationViewModel> transformationPack,
        Models.DataSource? dataSource = null,
        string? defaultConnectionString = null)
    {
        switch (transformationPack.First().TransformationType)
        {
            case DataSetTransformationType.rename:
                // Pack contexts take defaultConnectionString as given; the warehouse lookup,
                // counter reset and Kerberos check of CreateTransformation are not applied here.
                return new RenamePackTransformation(new BasePackTransformationContext(dbHandler, fields, transformationPack,
                        defaultConnectionString));
            case DataSetTransformationType.change_type:
                // Only the type-change pack receives the data source.
                return new ChangeTypePackTransformation(new TransformationContextPackWithDataSource(dbHandler, fields, transformationPack,
                        dataSource, defaultConnectionString));
            // Any other first-entry type yields null.
            default:
                return null;
        }
    }
}
