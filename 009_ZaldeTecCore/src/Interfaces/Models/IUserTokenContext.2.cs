namespace ZaldeTec.Core.Interfaces.Models
{
    /// <summary>
    /// Информация о токене доступа.
    /// </summary>
    public interface IUserTokenContext
    {
        /// <summary>
        /// Токен доступа.
        /// </summary>
        string? UserToken { get; }
    }
}
