namespace ZaldeTec.ViewModels.Interfaces;

/// <summary>
/// Settings of a user connector (LDAP, OpenID, ...); each connector type has its own
/// implementation.
/// </summary>
public interface IConnectorSettingViewModel
{
}
