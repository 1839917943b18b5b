using ZaldeTec.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Тип проверки пользователя в активной директории.
/// </summary>
public sealed class ZaldeTecUserIdentity
{
    /// <summary>
    /// Checked user and whether the directory check succeeded, with the authentication type used.
    /// </summary>
    public ZaldeTecUser User { get; set; }
    public bool IsAuth { get; set; }
    public AuthenticationType AuthenticationType { get; set; }
}
