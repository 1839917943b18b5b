/*
 * Pairs a display Label with an integer Value.
 */
namespace ZaldeTec.ViewModels.License;

public sealed record LicenseTypeViewRecord
{
    public string Label { get; set; }
    public int Value { get; set; }
}
