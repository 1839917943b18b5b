/*
 * Holds a settings key as an integer Id and its string Name.
 */
namespace ZaldeTec.ViewModels;

public sealed class SettingsKeyViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
}
