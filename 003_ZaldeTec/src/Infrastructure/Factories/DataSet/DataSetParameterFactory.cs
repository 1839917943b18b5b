/*
 * Implements the table-parameter factory for data sets, wrapping a table id and a name–value pair
 * in a new DataSetParameter without validation.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Factories.Abstract;

namespace ZaldeTec.Infrastructure.Factories.DataSet;

public sealed class DataSetParameterFactory : IEtlTableParameterFactory
{
    public EtlTableParameter Create(int etlTableId, string name, string value)
    {
        return new DataSetParameter
        {
            EtlTableId = etlTableId,
            Name = name,
            Value = value
        };
    }
}
