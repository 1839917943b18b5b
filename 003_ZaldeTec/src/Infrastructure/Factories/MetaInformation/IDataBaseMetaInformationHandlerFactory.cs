/*
 * Contract that builds a database meta-information handler for one ETL table and the requested
 * kind of meta-information.
 */
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.MetaInformation;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation
{
    public interface IDataBaseMetaInformationHandlerFactory
    {
        IDataBaseMetaInformationHandler Create(EtlTable etlTable, MetaInformationType metaInformationType);
    }
}
