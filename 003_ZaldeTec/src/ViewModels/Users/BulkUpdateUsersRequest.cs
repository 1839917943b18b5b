/*
 * Carries a bulk user update (an active flag plus user and group ids read from JSON) and checks
 * that both arrays are present.
 */
using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Users;

public sealed class BulkUpdateUsersRequest
{
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("ids")]
    public string[]? UsersIds { get; set; }

    [JsonPropertyName("groups")]
    public int[]? GroupsIds { get; set; }
}

public sealed class BulkUpdateUsersRequestValidator : AbstractValidator<BulkUpdateUsersRequest>
{
    public BulkUpdateUsersRequestValidator()
    {
        this.RuleFor(r => r.UsersIds)
            .NotNull()
            .NotEmpty()
            .WithName("ids");

        // Groups may be an empty array and only null fails, while ids must also be non-empty.
        this.RuleFor(r => r.GroupsIds)
            .NotNull()
            .WithName("groups");
    }
}
