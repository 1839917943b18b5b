using System.Diagnostics.CodeAnalysis;

using FluentValidation;

namespace ZaldeTec.ViewModels.Token.External.PostToken;

/// <summary>
/// Modelo de petición de una solicitud de token externo.
/// </summary>
public sealed record ExternalTokenRequest
{
	/// <summary>
	/// Nombre del usuario para autenticar.
	/// </summary>
	public string? UserName { get; set; }

	/// <summary>
	/// Contraseña del usuario o adicional al autenticador alternativo.
	/// </summary>
	public string? Password { get; set; }
};


/// <summary>
/// Definición del validador para <see cref="ExternalTokenRequest"/>.
/// </summary>
public sealed class ExternalTokenRequestValidator : AbstractValidator<ExternalTokenRequest>
{
	/// <summary>
	/// Constructor del validador.
	/// </summary>
	public ExternalTokenRequestValidator()
	{
		// Password is required only when a user name is present; a null or empty user name leaves
		// the request with no rules, so it always validates.
		When(request => !string.IsNullOrEmpty(request.UserName), () =>
		{
			_ = RuleFor(request => request.Password).NotEmpty();
		});
	}
}
