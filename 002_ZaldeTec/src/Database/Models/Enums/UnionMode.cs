/*
 * Union modes in lowercase: all is 0 and the default, coincidence is 1.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum UnionMode
{
    all,
    coincidence
}
