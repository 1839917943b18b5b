/*
 * Holds a password change request, where the confirmation and current password bind from
 * snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Users;

public sealed class ChangeUserPasswordViewModel
{
    public string? Id { get; set; }

    public string? Password { get; set; }

    [JsonPropertyName("password_confirm")]
    public string? PasswordConfirm { get; set; }

    [JsonPropertyName("current_password")]
    public string? CurrentPassword { get; set; }

    public bool ForceChangeOnLogin { get; set; }
}
