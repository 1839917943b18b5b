namespace ZaldeTec.ViewModels.Settings;

/// <summary>
/// Whether a settings group (such as SMTP) is switched on.
/// </summary>
public sealed class EnabledResponse
{
    public bool Enabled { get; set; }
}
