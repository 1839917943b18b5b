/*
 * Links an application to its selected theme through two non-nullable integer keys.
 */
namespace ZaldeTec.Database.Entities.GraphConfigs;

public sealed class ApplicationViewSettings
{
    public int Id { get; set; }

    public int ApplicationId { get; set; }
    public Application Application { get; set; }
        
    public int SelectedThemeId { get; set; }
    public Theme SelectedTheme { get; set; }
}
