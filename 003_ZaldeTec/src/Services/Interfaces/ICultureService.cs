/*
 * Gives date, time and date-time pattern strings per data source type, plus SQL date and time
 * format codes.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;

public interface ICultureService
{
    string GetDatePattern(DataSourceType type);
        
    string GetDateTimePattern(DataSourceType type);
        
    (int dateFormatId, int timeFormatId) GetSqlFormatCode();
        
    string GetTimePattern(DataSourceType type);

}
