/*
 * Holds an ETL query's result: field view models plus rows as string-keyed dictionaries.
 */
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.SerializationTypes.Etl;

public sealed class EtlQueryResult
{
    public DataSetFieldViewModel[] Fields { get; set; } 
    
    public List<Dictionary<string, object>> Result { get; set; }
}
