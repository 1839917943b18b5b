/*
 * Value types for syntax-tree nodes; Null is -1, None 0, the rest count up from 1.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ASTNodeType
    {
        Null = -1,
        None = 0,
        String,
        Numeric,
        DateTime,
        Date,
        Time,
        Decimal,
        Bool
    }
}
