using ZaldeTec.DTOs.ThemeDTOs;

namespace ZaldeTec.ViewModels.Theme;

/// <summary>
/// A theme as shown to its users, with the user's access to it.
/// </summary>
public record ThemeViewModel : ThemeDTO
{
    public ResourceModifierViewModel? AccessModifiers { get; set; }
}
