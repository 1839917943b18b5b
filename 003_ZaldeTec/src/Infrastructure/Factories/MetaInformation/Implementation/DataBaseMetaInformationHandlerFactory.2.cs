/*
 * Picks, from the service provider, the handler that reads meta information for an ETL table. The
 * choice depends on the requested meta-information kind and on either the table's data source
 * category or its dataset type. Handlers are resolved anew on each call, so their lifetimes follow
 * the DI registration.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.MetaInformation;
using ZaldeTec.DataHandlers.MetaInformation.Implemenation;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.SectionAccess;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public class DataBaseMetaInformationHandlerFactory
    : IDataBaseMetaInformationHandlerFactory {
    private readonly IServiceProvider _provider;

    public DataBaseMetaInformationHandlerFactory(IServiceProvider provider) {
        _provider = provider;
    }

    public IDataBaseMetaInformationHandler Create(
        EtlTable etlTable,
        MetaInformationType metaInformationType) {
        // The data source is required even for the DataSetMetaInformation branch, which does not
        // read it.
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        // For low-cardinality info, Standart and System sources both use
        // DataBaseMetaInformationHandler, and every other category uses
        // DwhTempTableMetaInformationHandler. For dataset info, a DataSet with IsDirect true uses
        // DataBaseMetaInformationHandler, while a non-direct DataSet or a SectionAccessTable uses
        // DwhMetaInformationHandler, and any other EtlTable throws NotSupportedException. The
        // IsDirect pattern is tested first, so direct datasets never reach the Dwh branch.
        IDataBaseMetaInformationHandler dataBaseMetaInformationHandler =
            metaInformationType switch {
                MetaInformationType.LowCardinalityMetaInformation =>
                    etlTable.DataSource.Category switch {
                        DataSourceCategory.Standart =>
                            _provider
                                .GetRequiredService<
                                    DataBaseMetaInformationHandler>(),

                        DataSourceCategory.System =>
                            _provider
                                .GetRequiredService<
                                    DataBaseMetaInformationHandler>(),

                        _ =>
                            _provider
                                .GetRequiredService<
                                    DwhTempTableMetaInformationHandler>()
                    },

                MetaInformationType.DataSetMetaInformation =>
                    etlTable is DataSet { IsDirect: true }
                        ? _provider
                            .GetRequiredService<
                                DataBaseMetaInformationHandler>()
                        : etlTable is DataSet or SectionAccessTable
                            ? _provider
                                .GetRequiredService<
                                    DwhMetaInformationHandler>()
                            : throw new NotSupportedException(
                                $"{etlTable.GetType()} is not supported"),

                _ => throw new ArgumentOutOfRangeException(
                    nameof(metaInformationType), metaInformationType, null)
            };

        return dataBaseMetaInformationHandler;
    }
}
