/*
 * Implements the table-parameter factory for section-access tables, wrapping a table id and a
 * name–value pair in a new SectionAccessTableParameter without validation.
 */
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Infrastructure.Factories.Abstract;

namespace ZaldeTec.Infrastructure.Factories.SectionAccess;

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
