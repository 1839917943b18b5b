using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums.GeoServer
{
    /// <summary>
    /// Тип геогрфического ресурса сервера
    /// </summary>
    public enum GeoLinkType
    {
        /// <summary>
        /// Numbering starts at one, so a default zero matches no member.
        /// </summary>
        layer = 1,
        layerGroup = 2,
        style = 3
    }
}
