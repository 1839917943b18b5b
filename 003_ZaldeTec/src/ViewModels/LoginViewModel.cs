/*
 * Login request and its validator.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels
{
    public sealed class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
    public sealed class LoginRequestValidator : AbstractValidator<LoginRequest>
    {
        public LoginRequestValidator()
        {
            // Password is required only when UserName is non-empty, so a request with both fields
            // empty passes this validator.
            RuleFor(x => x.Password).NotEmpty().When(x => !string.IsNullOrEmpty(x.UserName));
        }
    }
}
