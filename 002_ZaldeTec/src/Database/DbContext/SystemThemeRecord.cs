namespace ZaldeTec.Database.DbContext;

/// <summary>
/// The system theme row of "Themes" (the one whose IsSystem is true).
/// </summary>
public static class SystemThemeRecord
{
    /// <summary>
    /// Name of the system theme. Migrations paste it into SQL between single quotes, so it must
    /// stay free of apostrophes.
    /// </summary>
    public const string THEME_NAME = "Системная тема";
}
