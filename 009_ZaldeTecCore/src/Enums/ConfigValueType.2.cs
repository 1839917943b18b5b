/*
 * Config value kinds; lower-case names are what ToString returns, exactly as written.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ConfigValueType
    {
        field,
        formula,
        filter,
        sort,
        top
    }
}
