namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// First and last date found in a data set field, for building a calendar.
/// </summary>
public sealed class DateLimitsViewModel
{
    public Dates Dates { get; set; } = new();
}

/// <summary>
/// A date range as ISO dates ("yyyy-MM-dd"); null when the field has no dates.
/// </summary>
public sealed class Dates
{
    public string? Min { get; set; }

    public string? Max { get; set; }
}
