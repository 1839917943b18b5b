/*
 * Returns a meta-information handler from the service provider, chosen by the requested kind of
 * meta information and by the table passed in. For low-cardinality requests the choice depends on
 * the data source category. For data-set requests it depends on the table's runtime type and, for
 * DataSet, its IsDirect flag. Handlers are resolved on each call rather than stored.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.DataHandlers.MetaInformation;
using ZaldeTec.DataHandlers.MetaInformation.Implemenation;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.SerializationTypes.Enums;
using System;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public class DataBaseMetaInformationHandlerFactory : IDataBaseMetaInformationHandlerFactory
{
    private IServiceProvider _provider;

    public DataBaseMetaInformationHandlerFactory(IServiceProvider provider)
    {
        _provider = provider;
    }

    public IDataBaseMetaInformationHandler Create(EtlTable etlTable, MetaInformationType metaInformationType)
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
        // DataSource is required even on the data-set path, although only the low-cardinality path
        // reads its Category.
        ArgumentNullException.ThrowIfNull(etlTable.DataSource, nameof(etlTable.DataSource));

        // Example: a low-cardinality request with category DWH resolves
        // DataBaseMetaInformationHandler, and any category other than DB or DWH resolves
        // DwhTempTableMetaInformationHandler.
        return metaInformationType switch
        {
            MetaInformationType.LowCardinalityMetaInformation =>
                etlTable.DataSource.Category switch
                {
                    Core.Enums.DataSourceCategory.DB => _provider.GetRequiredService<DataBaseMetaInformationHandler>(),
                    Core.Enums.DataSourceCategory.DWH => _provider.GetRequiredService<DataBaseMetaInformationHandler>(),
                    _ => _provider.GetRequiredService<DwhTempTableMetaInformationHandler>()
                },
            MetaInformationType.DataSetMetaInformation =>
                etlTable switch
                {
                     Database.Entities.DataSet
                     {
                         // A non-direct DataSet and any SectionAccessTable both resolve
                         // DwhMetaInformationHandler, while a direct DataSet shares the handler
                         // used for DB sources.
                         IsDirect: false
                     } => _provider.GetRequiredService<DwhMetaInformationHandler>(),
                     Database.Entities.DataSet
                     {
                         IsDirect: true
                     } => _provider.GetRequiredService<DataBaseMetaInformationHandler>(),
                     SectionAccessTable => _provider.GetRequiredService<DwhMetaInformationHandler>(),
                      _ => throw new NotSupportedException($"{etlTable.GetType()} is not supported")
                 },
            _ => throw new ArgumentOutOfRangeException(nameof(metaInformationType), metaInformationType, null)
        };
    }
}
