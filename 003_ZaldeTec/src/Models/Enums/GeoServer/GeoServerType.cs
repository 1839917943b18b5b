using System.Text.Json.Serialization;


namespace ZaldeTec.Models.Enums.GeoServer
{
    /// <summary>
    /// Тип сервера
    /// </summary>
    public enum GeoServerType
    {
        /// <summary>
        /// The only member is 1, so a default zero is not a valid type.
        /// </summary>
        GeoServer = 1
    }
}
