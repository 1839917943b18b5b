using ZaldeTec.ViewModels.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors;

/// <summary>
/// A user connector with the settings of its type.
/// </summary>
/// <typeparam name="TSettings">Settings of the connector's type.</typeparam>
public abstract class UserConnectorViewModel<TSettings>
    where TSettings : IConnectorSettingViewModel
{
    /// <summary>
    /// Id of the connector (not of its settings).
    /// </summary>
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>
    /// Type of the connector by name.
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Number of users linked to the connector.
    /// </summary>
    public int UsersCount { get; set; }

    public TSettings Settings { get; set; }
}
