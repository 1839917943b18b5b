/*
 * Turns a transformation view model, or a pack of them, into a concrete ITransformation by
 * switching on its type and wrapping the handler, field list, view model and a connection string
 * in the context type that the transformation's constructor takes. CreateTransformation first
 * resolves the connection string and, when a data source is given, the Kerberos flag, and stores
 * both in public properties before building the context, so those properties reflect the latest
 * call. Join and union contexts take a running counter from the factory instance. The same field
 * list is passed by reference into every context, so transformations that edit it change the
 * caller's list.
 */
using Microsoft.Extensions.Options;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using QueryConstructionSettings = ZaldeTec.Core.Configuration.QueryConstructionSettings;
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations
{
    public sealed class TransformationFactory : ITransformationFactory
    {
        public TransformationFactory(
            IOptions<QueryConstructionSettings> queryConstructionSettings,
            IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>
                dataSourceAuthenticationTypeExtractor,
            ZaldeTecDatabaseContext dbContext)
        {
            DataSourceAuthenticationTypeExtractor = dataSourceAuthenticationTypeExtractor;
            DbContext = dbContext;

            // Keeps the settings object read from Value at construction; within this class it is
            // passed only to the transpose transformation.
            QueryConstructionSettings = queryConstructionSettings.Value;
        }

        private QueryConstructionSettings QueryConstructionSettings { get; }

        private IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto>
            DataSourceAuthenticationTypeExtractor { get; }

        private ZaldeTecDatabaseContext DbContext { get; }

        /// <summary>
        /// Handed to join and union contexts and then incremented, so on a fresh factory the first
        /// join or union gets 0 and the next gets 1; this class never resets it.
        /// </summary>
        public int UnionJoinCounter { get; set; } = 0;

        /// <summary>
        /// Set only when CreateTransformation receives a data source; a call without one keeps the
        /// value from the previous call, which starts as false.
        /// </summary>
        public bool KerberosFlow { get; set; } = false;

        /// <summary>
        /// Overwritten at the start of every CreateTransformation call; CreateTransformationPack
        /// neither reads nor sets it.
        /// </summary>
        public string? ConnectionString { get; set; }

        /// <summary>
        /// Returns true only when the extractor resolves the data source's authentication type to
        /// Kerberos, using an options DTO built for an ordinary process.
        /// </summary>
        private async Task<bool> GetKerberosFlowAsync(
            DataSource dataSource, CancellationToken cToken = default)
        {
            var optionsDto = new DataSourceExternalServicesOptionsDto(
                dataSource, ProcessType.Ordinary);

            var authType = await DataSourceAuthenticationTypeExtractor
                .GetAuthenticationType(optionsDto, cToken);

            return authType == ExternalServiceAuthenticationType.Kerberos;
        }

        public async Task<ITransformation> CreateTransformation(AbstractDatabaseHandler dbHandler,
            List<DataSetFieldViewModel> fields, DataSetTransformationViewModel? transformationViewModel,
            DataSource? dataSource = null, string? defaultConnectionString = null)
        {
            // These checks run before any property is set, so a rejected call leaves
            // ConnectionString and KerberosFlow unchanged.
            ArgumentNullException.ThrowIfNull(dbHandler, nameof(dbHandler));
            ArgumentNullException.ThrowIfNull(fields, nameof(fields));
            ArgumentNullException.ThrowIfNull(transformationViewModel, nameof(transformationViewModel));

            // With no data source, dataSource?.Category is null, which is not API, so a warehouse
            // handler still takes this branch. For example, a warehouse handler that returns an
            // empty string with a default of "X" ends with "X", while an API source always uses
            // the default, even when that default is null.
            if (dataSource?.Category != DataSourceCategory.API && dbHandler is AbstractDataWarehouseHandler dwHandler)
            {
                ConnectionString = dwHandler.GetDataWarehouseConnectionString();

                if (string.IsNullOrEmpty(ConnectionString))
                {
                    ConnectionString = defaultConnectionString;
                }
            }
            else
            {
                ConnectionString = defaultConnectionString;
            }

            // The Kerberos lookup is awaited before the switch; only the header, rows, calculated
            // column and transpose contexts receive the flag.
            if (dataSource is not null)
            {
                KerberosFlow = await GetKerberosFlowAsync(dataSource);
            }

            // Cases are grouped by the context type each constructor takes: change type gets the
            // data source, replace and extraction a connection context, header, rows, calculated
            // column and transpose the Kerberos flag, and join and union the data source plus the
            // counter. Fill picks its class from the handler's runtime type, testing Apache Hive,
            // ClickHouse and Oracle handlers in that order before falling back to the generic
            // class. Join and union read UnionJoinCounter and then increment it. Any other type
            // throws InvalidOperationException.
            return transformationViewModel.TransformationType switch
            {
                DataSetTransformationType.change_type => new ChangeTypeTransformation(
                    new TransformationContextWithDataSource(dbHandler, fields, transformationViewModel, ConnectionString,
                        dataSource)),
                DataSetTransformationType.replace => new ReplaceTransformation(
                    new TransformationContextWithConnection(dbHandler, fields, transformationViewModel,
                        ConnectionString)),
                DataSetTransformationType.extraction => new ExtractionTransformation(
                    new TransformationContextWithConnection(dbHandler, fields, transformationViewModel,
                        ConnectionString)),

                DataSetTransformationType.sort => new SortTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.filter => new FilterTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.geojson => new GeoJsonTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.delete_other => new DeleteOtherTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.delete => new DeleteTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.duplicate => new DuplicateTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.letter_case => new LetterCaseTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.rename => new RenameTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.split => new SplitTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.unsplit => new UnsplitTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.unique => new UniqueTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.unpivot => new UnpivotTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),
                DataSetTransformationType.group_by => new GroupByTransformation(
                    new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),

                DataSetTransformationType.fill => dbHandler switch
                {
                    ApacheHiveDataHandler => new FillTransformationApache(
                        new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),

                    ClickhouseDataHandler => new FillTransformationClickhouse(
                        new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),

                    OracleDataHandler => new FillTransformationOracle(
                        new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString)),

                    _ => new FillTransformation(
                        new BaseTransformationContext(dbHandler, fields, transformationViewModel, ConnectionString))
                },

                DataSetTransformationType.header => new HeaderTransformation(
                    new TransformationContextWithKerberosFlow(
                        dbHandler, fields, transformationViewModel, ConnectionString, KerberosFlow)),
                DataSetTransformationType.rows => new RowsTransformation(
                    new TransformationContextWithKerberosFlow(
                        dbHandler, fields, transformationViewModel, ConnectionString, KerberosFlow)),
                DataSetTransformationType.calculated_column => new CalculatedColumnTransformation(
                    new TransformationContextWithKerberosFlow(
                        dbHandler, fields, transformationViewModel, ConnectionString, KerberosFlow)),
                DataSetTransformationType.transpose => new TransposeTransformation(
                    QueryConstructionSettings,
                    new TransformationContextWithKerberosFlow(
                        dbHandler, fields, transformationViewModel, ConnectionString, KerberosFlow)),
                DataSetTransformationType.join => new JoinTransformation(
                    new TransformationContextWithUnionJoin(
                        dbHandler, fields, transformationViewModel, ConnectionString, dataSource, UnionJoinCounter++)),
                DataSetTransformationType.union => new UnionTransformation(
                    new TransformationContextWithUnionJoin(
                        dbHandler, fields, transformationViewModel, ConnectionString, dataSource, UnionJoinCounter++)),
                _ => throw new InvalidOperationException(
                    $"ViewModel transformation type '{transformationViewModel.TransformationType}' is not supported."),
            };
        }

        /// <summary>
        /// Builds one transformation from a whole pack, choosing the class by the first element's
        /// type; it passes defaultConnectionString as given, without the warehouse lookup or
        /// Kerberos check that CreateTransformation performs.
        /// </summary>
        public ITransformation CreateTransformationPack(
            AbstractDatabaseHandler dbHandler, List<DataSetFieldViewModel> fields,
            List<DataSetTransformationViewModel> transformationPack,
            DataSource? dataSource = null, string? defaultConnectionString = null)
        {
            ArgumentNullException.ThrowIfNull(dbHandler, nameof(dbHandler));
            ArgumentNullException.ThrowIfNull(fields, nameof(fields));
            ArgumentNullException.ThrowIfNull(transformationPack, nameof(transformationPack));

            // Checked before First() is called below, so an empty pack gets this message and not
            // the exception First() would throw.
            if (transformationPack.Count == 0)
                throw new InvalidOperationException("Transformation pack cannot be empty.");

            // Only rename and change type packs are supported; the types of later elements are not
            // checked, so a pack that mixes types is built from its first element's type.
            return transformationPack.First().TransformationType switch
            {
                DataSetTransformationType.rename => new RenamePackTransformation(
                    new BasePackTransformationContext(dbHandler, fields, transformationPack,
                        defaultConnectionString)),

                DataSetTransformationType.change_type => new ChangeTypePackTransformation(
                    new TransformationContextPackWithDataSource(dbHandler, fields, transformationPack, dataSource,
                        defaultConnectionString)),

                _ => throw new InvalidOperationException(
                    $"Transformation pack type '{transformationPack.First().TransformationType}' is not supported.")
            };
        }
    }
}
