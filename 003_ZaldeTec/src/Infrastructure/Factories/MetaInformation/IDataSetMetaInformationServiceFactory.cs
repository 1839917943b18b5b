/*
 * Contract that builds a meta-information service yielding data set meta-information DTOs for a
 * given ETL table.
 */
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Services.MetaInformation;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation
{
    public interface IDataSetMetaInformationServiceFactory
    {
        IMetaInformationService<DataSetMetaInformationDTO> Create(EtlTable etlTable);
    }
}
