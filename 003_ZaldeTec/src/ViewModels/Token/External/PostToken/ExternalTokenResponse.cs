using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

using ZaldeTec.DTOs.UsersDTOs;


namespace ZaldeTec.ViewModels.Token.External.PostToken;

/// <summary>
/// Modelo de respuesta de <see cref="ExternalTokenResponse"/>.
/// </summary>
public sealed record ExternalTokenResponse
{
	/// <summary>
	/// Token para acceder a la API.
	/// </summary>
	public required string AccessToken { get; init; }

	/// <summary>
	/// Nombre del usuario en la base de datos ZaldeTec.
	/// </summary>
	public required string UserName { get; init; }

	/// <summary>
	/// Nombre visualizado.
	/// </summary>
	public required string DisplayName { get; init; }

	/// <summary>
	/// Contadores de elementos de cada tipo en la base de datos.
	/// </summary>
	public required ExternalTokenAccessibleSectionsResponse Pages { get; init; }

	/// <summary>
	/// Indica si es necesario modificar la contraseña del actor en la próxima acción administrativa.
	/// </summary>
	public required bool PasswordChangeRequired { get; init; }

	/// <summary>
	/// Información relativa al actor autenticado.
	/// </summary>
	public required ExternalTokenUserResponse User { get; init; }
}


internal static class ExternalTokenResponseMapper
{
	/// <summary>
	/// Copies an authenticated user into the response; AuthType carries the text of
	/// AuthenticationType.ToString(), so changing that output changes what clients receive.
	/// </summary>
	internal static ExternalTokenResponse ToExternalTokenResponse(this AuthenticatedUserDto user)
	{
		// Section values are copied unchanged; any that are 0 are left out of the JSON, so a
		// missing section means no access.
		return new ExternalTokenResponse
		{
			AccessToken = user.AccessToken,
			UserName = user.UserName,
			DisplayName = user.DisplayName,
			Pages = new ExternalTokenAccessibleSectionsResponse
			{
				Admin = user.AccessibleSections.Admin,
				Data = user.AccessibleSections.Data,
				Directories = user.AccessibleSections.Directories,
			},
			PasswordChangeRequired = user.PasswordChangeRequired,
			User = new ExternalTokenUserResponse(user.AuthenticationType.ToString()),
		};
	}
}
