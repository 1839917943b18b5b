/*
 * Carries a preview of a joinable data set: field descriptions with data type, column, alias and
 * field type, plus result rows as dictionaries from string keys to values.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.SerializationTypes.DataSets;

public sealed class JoinablePreviewDataSet
{
    public Data Data { get; set; } 
}

public sealed class Data
{
    public IEnumerable<PreviewFields> Fields { get; set; }
    
    public List<Dictionary<string, object>> Result { get; set; }
}

public sealed class PreviewFields
{
    public DataSetFieldDataType DataType { get; set; }
    
    public string Column { get; set; }
    
    public string Alias { get; set; }
    
    public DataSetFieldType FieldType { get; set; }
}
