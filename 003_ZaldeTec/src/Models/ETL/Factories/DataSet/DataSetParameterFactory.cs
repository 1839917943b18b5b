/*
 * Creates a data set parameter for an ETL table, copying the table id, name and value as given and
 * returning it as an EtlTableParameter.
 */
using ZaldeTec.Models.ETL.Factories.Abstract;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Models.ETL.Factories.DataSet;

public sealed class DataSetParameterFactory : IEtlTableParameterFactory
{
    public EtlTableParameter Create(int etlTableId, string name, string value) =>
        new DataSetParameter
        {
            EtlTableId = etlTableId,
            Name = name,
            Value = value
        };
}
