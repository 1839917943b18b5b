/*
 * Union kinds in lowercase: all is 0 and the default, distinct is 1.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum UnionType
{
    all,
    distinct
}
