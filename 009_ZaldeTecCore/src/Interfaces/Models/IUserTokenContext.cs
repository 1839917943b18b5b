namespace ZaldeTec.Core.Interfaces.Models;

/// <summary>
/// Контекст доступа для выполнения текущего запроса
/// </summary>
public interface IUserTokenContext
{
    /// <summary>
    /// токен доступа временный для выполнения текущего запроса
    /// </summary>
    string UserToken { get; }
}
