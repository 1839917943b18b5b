/*
 * Picks the data-set meta-information service for an EtlTable and resolves it from the service
 * provider on each call. Only DataSet and SectionAccessTable are supported, and a DataSet is split
 * by its IsDirect flag.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Services.MetaInformation.Implementation;
using System;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public class DataSetMetaInformationServiceFactory : IDataSetMetaInformationServiceFactory
{
    private IServiceProvider _provider;

    public DataSetMetaInformationServiceFactory(IServiceProvider provider)
    {
        _provider = provider;
    }

    public IMetaInformationService<DataSetMetaInformationDTO> Create(EtlTable etlTable)
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

        return etlTable switch
        {
            Database.Entities.DataSet
            {
                // A direct DataSet gets the direct service, while a non-direct DataSet and a
                // SectionAccessTable share the Dwh service. Any other EtlTable subtype throws
                // NotSupportedException.
                IsDirect: true
            } => _provider.GetRequiredService<DirectDataSetMetaInformationService>(),
            Database.Entities.DataSet
            {
                IsDirect: false
            } => _provider.GetRequiredService<DwhDataSetMetaInformationService>(),
            SectionAccessTable =>
                _provider.GetRequiredService<DwhDataSetMetaInformationService>(),
            _ => throw new NotSupportedException($"{etlTable.GetType()} is not supported")
        };
    }
}
