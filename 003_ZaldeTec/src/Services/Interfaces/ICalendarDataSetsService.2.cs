/*
 * Declares creating, changing and refreshing calendar data sets, and reading the date limits for a
 * field.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSet;
using System.Security.Claims;

namespace ZaldeTec.Services.Interfaces;

public interface ICalendarDataSetsService
{
    Task<IOperationResult> ChangeCalendarAsync(CalendarViewModel calendarInput, ClaimsPrincipal user, int calendarId, CancellationToken cToken);
    Task<IOperationResult<int>> CreateCalendarAsync(CalendarViewModel calendarInput, ClaimsPrincipal user, CancellationToken cToken);
    /// <summary>
    /// Takes explicit calendarName and userId strings instead of a ClaimsPrincipal, and returns the
    /// DataSet itself rather than an operation result.
    /// </summary>
    Task<DataSet> CreateCalendarAsync(CalendarViewModel calendarInput, string calendarName, string userId, CancellationToken cToken);
    Task RefreshCalendarAsync(int calendarId, bool saveToDb = false, CancellationToken cToken = default);
    /// <summary>
    /// dataSetIds defaults to null. saveToDb and ignoreExceptions both default to false.
    /// </summary>
    Task RefreshCalendarsAsync(IEnumerable<int>? dataSetIds = default, bool saveToDb = false, bool ignoreExceptions = false, CancellationToken cToken = default);
    Task<DateLimitsViewModel> GetDateLimitsForFieldAsync(int fieldId, CancellationToken cToken = default);
}
