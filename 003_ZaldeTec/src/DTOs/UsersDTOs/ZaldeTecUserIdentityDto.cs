/*
 * Wraps a user entity together with the authentication type used for that user.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.DTOs.UsersDTOs
{
    public sealed class ZaldeTecUserIdentityDto
    {
        /// <summary>
        /// Пользователь
        /// </summary>
        public ZaldeTecUser User { get; init; }

        /// <summary>
        /// Тип аутентификации
        /// </summary>
        public AuthenticationType AuthenticationType { get; init; }

        /// <summary>
        /// Stores both values without checking them, so a null user is accepted. Because the
        /// properties are init-only, an object initializer can still replace them right after
        /// construction.
        /// </summary>
        public ZaldeTecUserIdentityDto(ZaldeTecUser user, AuthenticationType authenticationType)
        {
            AuthenticationType = authenticationType;
            User = user;
        }

    }
}
