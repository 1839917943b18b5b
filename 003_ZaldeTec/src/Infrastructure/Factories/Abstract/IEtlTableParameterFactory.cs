/*
 * Builds an EtlTableParameter from an ETL table id, a name and a string value.
 */
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Infrastructure.Factories.Abstract;

public interface IEtlTableParameterFactory
{
    EtlTableParameter Create(
        int etlTableId,
        string name,
        string value);
}
