/*
 * Declares date, date-time and time patterns for each data source type, plus a pair of ints for a
 * SQL format code.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services.Interfaces;

public interface ICultureService
{
    public string GetDatePattern(DataSourceType type);
    public string GetDateTimePattern(DataSourceType type);
    (int, int) GetSqlFormatCode();
    string GetTimePattern(DataSourceType type);
}
