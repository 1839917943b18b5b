/*
 * Creates a section access table parameter for an ETL table, copying the id, name and value as
 * given and returning it as the shared EtlTableParameter type.
 */
using ZaldeTec.Models.ETL.Factories.Abstract;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;

namespace ZaldeTec.Models.ETL.Factories.SectionAccess;

public sealed class SectionAccessTableParameterFactory : IEtlTableParameterFactory
{
    public EtlTableParameter Create(int etlTableId, string name, string value)
    {
        return new SectionAccessTableParameter
        {
            EtlTableId = etlTableId,
            Name = name,
            Value = value
        };
    }
}
