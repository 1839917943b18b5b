/*
 * Mutable bag of OpenID user claims: subject, name, display name and email, all settable and
 * unchecked.
 */
using ZaldeTec.Core.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.UsersDTOs
{
    public sealed class OpenIdUserDataDTO
    {
        public string Sub { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
}
