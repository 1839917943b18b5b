/*
 * Sealed record extending ThemeViewModel with an integer Id.
 */
namespace ZaldeTec.ViewModels.Theme;

public sealed record ThemeWithIdViewModel : ThemeViewModel
{
    public int Id { get; set; }
}
