/*
 * Replaces each message of ASP.NET Core Identity's error describer with a localized text. Every
 * override first builds the built-in error, then passes it to one shared helper together with the
 * arguments that built-in message was formatted with. The helper looks the translation up by the
 * error's code and builds a new error, keeping the code and replacing only the description. Errors
 * that have no translation are returned as built.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Resources;

/// <summary>
/// Identity error messages in the request's language. Each message is looked up under its
/// error code (e.g. "DuplicateUserName", with the same arguments as the built-in message); when
/// no translation is found the built-in English message is kept.
/// </summary>
public sealed class MultilanguageIdentityErrorDescriber : IdentityErrorDescriber
{
    /// <summary>
    /// The localizer resolves texts for the current request's culture, so the same instance gives
    /// different descriptions depending on that culture.
    /// </summary>
    private readonly IStringLocalizer<MultilanguageIdentityErrorDescriber> _localizer;

    public MultilanguageIdentityErrorDescriber(IStringLocalizer<MultilanguageIdentityErrorDescriber> localizer)
    {
        _localizer = localizer;
    }

    public override IdentityError DefaultError() => Localize(base.DefaultError());

    public override IdentityError ConcurrencyFailure() => Localize(base.ConcurrencyFailure());

    public override IdentityError PasswordMismatch() => Localize(base.PasswordMismatch());

    public override IdentityError InvalidToken() => Localize(base.InvalidToken());

    public override IdentityError RecoveryCodeRedemptionFailed() => Localize(base.RecoveryCodeRedemptionFailed());

    public override IdentityError LoginAlreadyAssociated() => Localize(base.LoginAlreadyAssociated());

    /// <summary>
    /// A null user name still reaches the localizer as one null argument, so a translation's {0}
    /// formats as empty text.
    /// </summary>
    public override IdentityError InvalidUserName(string? userName) => Localize(base.InvalidUserName(userName), userName);

    public override IdentityError InvalidEmail(string? email) => Localize(base.InvalidEmail(email), email);

    public override IdentityError DuplicateUserName(string userName) => Localize(base.DuplicateUserName(userName), userName);

    public override IdentityError DuplicateEmail(string email) => Localize(base.DuplicateEmail(email), email);

    public override IdentityError InvalidRoleName(string? role) => Localize(base.InvalidRoleName(role), role);

    public override IdentityError DuplicateRoleName(string role) => Localize(base.DuplicateRoleName(role), role);

    public override IdentityError UserAlreadyHasPassword() => Localize(base.UserAlreadyHasPassword());

    public override IdentityError UserLockoutNotEnabled() => Localize(base.UserLockoutNotEnabled());

    public override IdentityError UserAlreadyInRole(string role) => Localize(base.UserAlreadyInRole(role), role);

    public override IdentityError UserNotInRole(string role) => Localize(base.UserNotInRole(role), role);

    /// <summary>
    /// The length is boxed into the argument array. For example, PasswordTooShort(8) looks up
    /// "PasswordTooShort" and fills its {0} with 8.
    /// </summary>
    public override IdentityError PasswordTooShort(int length) => Localize(base.PasswordTooShort(length), length);

    public override IdentityError PasswordRequiresUniqueChars(int uniqueChars) =>
        Localize(base.PasswordRequiresUniqueChars(uniqueChars), uniqueChars);

    public override IdentityError PasswordRequiresNonAlphanumeric() => Localize(base.PasswordRequiresNonAlphanumeric());

    public override IdentityError PasswordRequiresDigit() => Localize(base.PasswordRequiresDigit());

    public override IdentityError PasswordRequiresLower() => Localize(base.PasswordRequiresLower());

    public override IdentityError PasswordRequiresUpper() => Localize(base.PasswordRequiresUpper());

    /// <summary>
    /// The arguments must follow the order of the built-in message's placeholders, because the
    /// translation under the same code is formatted with them positionally.
    /// </summary>
    private IdentityError Localize(IdentityError error, params object?[] arguments)
    {
        var localized = _localizer[error.Code, arguments];
        // ResourceNotFound is true when the localizer has no entry for the code in the current
        // culture. Returning the original error keeps the built-in English description rather than
        // showing the key.
        return localized.ResourceNotFound
            ? error
            : new IdentityError { Code = error.Code, Description = localized.Value };
    }
}
