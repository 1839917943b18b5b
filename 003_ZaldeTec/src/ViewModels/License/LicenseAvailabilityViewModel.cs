/*
 * Pairs a text label with an integer value, compared by value.
 */
namespace ZaldeTec.ViewModels.License;

public sealed record LicenseAvailabilityViewModel
{
    public string Label { get; set; }
    public int Value { get; set; }
}
