/*
 * Binds a JSON body whose "ids" array names the users to delete, and validates it. One rule
 * rejects a null or empty array. A second rule gathers every entry that is not a Guid into one
 * localized failure.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Users;

namespace ZaldeTec.ViewModels.Users;

public sealed class BulkDeleteUsersRequest
{
    [JsonPropertyName("ids")]
    public string[]? UsersIds { get; set; }
}


public sealed class BulkDeleteUsersRequestValidator : AbstractValidator<BulkDeleteUsersRequest>
{
    public BulkDeleteUsersRequestValidator(
        IStringLocalizer<UsersApiController> localizer)
    {
        this.RuleFor(r => r.UsersIds)
            .NotNull()
            .NotEmpty()
            .WithName("ids");

        this.RuleFor(r => r.UsersIds)
            .Custom((ids, context) =>
            {
                // A null array is already reported by the first rule, so this check skips it.
                if (ids is null)
                {
                    return;
                }

                var invalidIds = new List<string>();

                invalidIds.AddRange(ids
                    .Where(id => !Guid.TryParse(id, out _)));

                if (invalidIds.ToArray() is { Length: > 0 } formattedInvalidIds)
                {
                    // For ids ["1", "x"] this produces "'1', 'x'" as the message argument.
                    var invalidIdsInRow = string.Join(", ",
                        formattedInvalidIds.Select(id => $"'{id}'"));

                    context.AddFailure("ids",
                        localizer["WrongUserIdFormat", invalidIdsInRow].ToString());
                }
            });
    }
}
