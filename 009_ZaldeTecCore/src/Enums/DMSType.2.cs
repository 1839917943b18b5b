/*
 * Stored as a byte; numbering starts at 1, so the default 0 names no engine.
 */
namespace ZaldeTec.Core.Enums
{
    public enum DMSType : byte
    {
        PGSQL = 1,
        MSSQL,
        ODBC,
        ClickHouse,
        Oracle,
    }
}
