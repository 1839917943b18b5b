namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// The first and last date found among the values of a date field.
/// </summary>
public sealed class DateLimitsViewModel
{
    public Dates Dates { get; set; } = new();
}

/// <summary>
/// A date range as ISO date strings (yyyy-MM-dd); null ends when the field holds no date.
/// </summary>
public sealed class Dates
{
    public string? Min { get; set; }

    public string? Max { get; set; }
}
