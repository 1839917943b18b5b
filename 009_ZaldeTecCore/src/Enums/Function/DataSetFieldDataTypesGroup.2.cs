/*
 * Field type groups for functions, from All (0) to NumericAndBoolean (2).
 */
namespace ZaldeTec.Core.Enums.Function
{
    public enum DataSetFieldDataTypesGroup
    {
        All,
        Numeric,
        NumericAndBoolean
    }
}
