using ZaldeTec.Core.Enums;

namespace ZaldeTec.Infrastructure.Helpers
{
    /// <summary>
    /// One field of a DataSet as JsonElementHelper.GetFieldsDictionary reads it from the JSON item
    /// ("id", "field_type", "column", "alias", "data_type").
    /// </summary>
    public sealed class FieldData
    {
        public int Id { get; set; }

        public DataSetFieldType FieldType { get; set; }

        public string ColumnName { get; set; }

        public string ColumnAlias { get; set; }

        public DataSetFieldDataType DataType { get; set; }
    }
}
