/*
 * Input for creating a user: profile, group ids, license, Active Directory sign-in and activation
 * flags; CreateUserViewModelValidator checks Name and both password fields.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Users
{
    public sealed record CreateUserViewModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Only this property has an explicit snake_case JSON name; the others bind by the
        /// serializer's naming policy.
        /// </summary>
        [JsonPropertyName("password_confirm")]
        public string PasswordConfirm { get; set; }
        public int[] Groups { get; set; }
        public bool ForceChangeOnLogin { get; set; }
        public int? UserLicenseId { get; set; }
        public bool UseActiveDirectoryAuthentication { get; set; }
        public string ActiveDirectoryUserSid { get; set; }
        public string ActiveDirectoryUserName { get; set; }
        public bool IsActive { get; set; }
    }
}
