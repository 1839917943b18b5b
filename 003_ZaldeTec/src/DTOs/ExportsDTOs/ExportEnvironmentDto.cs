/*
 * Immutable record carrying a server name and a client address.
 */
namespace ZaldeTec.DTOs.ExportsDTOs
{
    public sealed record ExportEnvironmentDto(string serverName, string clientAddress);
}
