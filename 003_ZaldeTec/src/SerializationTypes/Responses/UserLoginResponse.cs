/*
 * Response body for a login that implements IResponse. It holds the access token, user names,
 * accessible pages, a password-change flag and the auth type nested under User. All values except
 * DisplayName are init-only.
 */
using ZaldeTec.Core.Interfaces.Responses;
using ZaldeTec.DTOs.UsersDTOs;
using System.Text.Json.Serialization;

namespace ZaldeTec.SerializationTypes.Responses;

public sealed class UserLoginResponse : IResponse
{
	public string AccessToken { get; init; }

	public string UserName { get; init; }

	public string DisplayName { get; set; }

	public UserAccessibleSectionsDto Pages { get; init; }

	public bool PasswordChangeRequired { get; init; }

	public UserLoginResponseUserData User { get; init; }

	/// <summary>
	/// Left out of the JSON output when null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string CpmFrontendUrl { get; init; }
}

public sealed class UserLoginResponseUserData
{
	public string AuthType { get; set; }
}
