/*
 * Chooses which dataset meta-information service the service provider supplies for an ETL table:
 * direct datasets get DirectDataSetMetaInformationService, while non-direct datasets and section
 * access tables get DwhDataSetMetaInformationService.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Services.MetaInformation.Implementation;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public class DataSetMetaInformationServiceFactory
    : IDataSetMetaInformationServiceFactory {
    private readonly IServiceProvider _provider;

    public DataSetMetaInformationServiceFactory(IServiceProvider provider) {
        _provider = provider;
    }

    public IMetaInformationService<DataSetMetaInformationDTO> Create(
        EtlTable etlTable) {
        ArgumentNullException.ThrowIfNull(etlTable);

        // Any other EtlTable subtype throws NotSupportedException, and GetRequiredService throws
        // if the chosen service is not registered.
        IMetaInformationService<DataSetMetaInformationDTO> etlMetaInformationService =
            etlTable is DataSet dataSet
                ? dataSet.IsDirect
                    ? _provider
                        .GetRequiredService<DirectDataSetMetaInformationService>()
                    : _provider
                        .GetRequiredService<DwhDataSetMetaInformationService>()
                : etlTable is SectionAccessTable
                    ? _provider
                        .GetRequiredService<DwhDataSetMetaInformationService>()
                    : throw new NotSupportedException(
                        $"{etlTable.GetType()} is not supported");

        return etlMetaInformationService;
    }
}
