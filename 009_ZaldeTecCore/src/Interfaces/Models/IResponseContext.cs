namespace ZaldeTec.Core.Interfaces.Models;

/// <summary>
/// Where and as whom a rendered page is requested back: host, scheme and the user's token.
/// </summary>
public interface IResponseContext
{
    string Host { get; }
    string Scheme { get; }
    string UserToken { get; }
}
