/*
 * Declares calendar data set operations: creating and changing calendars from a view model for the
 * calling user, refreshing one or many calendars, reading a field's date limits and cloning
 * calendars from one application into another.
 */
using System.Security.Claims;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services.Interfaces;

public interface ICalendarDataSetsService
{
    Task<IOperationResult> ChangeCalendarAsync(CalendarViewModel calendarInput, ClaimsPrincipal user, int calendarId, CancellationToken cToken);
    Task<IOperationResult<int>> CreateCalendarAsync(CalendarViewModel calendarInput, ClaimsPrincipal user, CancellationToken cToken);
    /// <summary>
    /// This overload takes a plain name and user id and returns the DataSet entity, not an
    /// operation result holding an id.
    /// </summary>
    Task<DataSet> CreateCalendarAsync(CalendarViewModel calendarInput, string calendarName, string userId, CancellationToken cToken);
    Task RefreshCalendarAsync(int calendarId, bool saveToDb = false, CancellationToken cToken = default);
    Task RefreshCalendarsAsync(IEnumerable<int>? dataSetIds = null, bool saveToDb = false, bool ignoreExceptions = false, CancellationToken cToken = default);
    Task<DateLimitsViewModel> GetDateLimitsForFieldAsync(int fieldId, CancellationToken cToken = default);
    Task<Dictionary<int, DataSetField>> CloneCalendarsAsync(Application sourceApplication, Application duplicatedApplication, string userId, CancellationToken cToken = default);
}
