namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Request to create or change a calendar data set of an application. A "Field" calendar spans the
/// dates of a data set field; a "Manual" one (the default) spans the dates given.
/// </summary>
public class CalendarViewModel
{
    /// <summary>
    /// Public (external) id of the application.
    /// </summary>
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// Name of the calendar as the user sees it.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Calendar type by name ("Field" or "Manual", any case); an unknown or missing name means
    /// "Manual".
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Field whose dates the calendar spans; required for a "Field" calendar.
    /// </summary>
    public int? FieldId { get; set; }

    /// <summary>
    /// First date; required for a "Manual" calendar.
    /// </summary>
    public DateTime? MinDate { get; set; }

    /// <summary>
    /// Last date; required for a "Manual" calendar.
    /// </summary>
    public DateTime? MaxDate { get; set; }
}
