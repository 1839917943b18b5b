/*
 * Describes one geo server with its type, owner and audit fields; the generic parameter makes
 * Settings strongly typed per server kind while callers can still use it through IGeoServerDto.
 */
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.DTOs.GeoServers;

namespace ZaldeTec.DTOs.GeoServersDTOs
{
    public sealed class GeoServerDto<T> : IGeoServerDto
        where T : IServerSettingDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Description { get; set; }
        public GeoServerType Type { get; set; }
        /// <summary>
        /// T must implement IServerSettingDto; there is no initializer, so Settings holds
        /// default(T) until assigned.
        /// </summary>
        public T Settings { get; set; }
        public string? OwnerId { get; set; }
        public string? OwnerName { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? DateModified { get; set; }
        public string? ModifiedBy { get; set; }
    }
}
