using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.DTOs.ExportsDTOs
{
    /// <summary>
    /// Scheme, host and user token of the request that asked for an export, copied so that the
    /// exporter can call back into the application on the user's behalf.
    /// </summary>
    public sealed record ResponseContextDto(string Scheme, string Host, string UserToken) : IResponseContext;
}
