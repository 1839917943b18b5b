using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums.GeoServer;

/// <summary>
///Вид аутентификации
/// </summary>
public enum GeoServerAuthType
{
    /// <summary>
    /// Numbering starts at one, so a default zero matches no member.
    /// </summary>
    Basic = 1,
    Kerberos = 2
}
