/*
 * Holds the result of a successful sign-in: the tokens, names, authentication type, the sections
 * the user may open, and an optional CPM frontend URL. All properties have private setters, so
 * every value is fixed by the constructor.
 */
using ZaldeTec.Core.Enums;
using System.Text.Json.Serialization;


namespace ZaldeTec.DTOs.UsersDTOs
{
    public sealed class AuthenticatedUserDto
    {
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string UserName { get; private set; }
        public string DisplayName { get; private set; }
        public bool PasswordChangeRequired { get; private set; }
        public UserAccessibleSectionsDto AccessibleSections { get; private set; }
        public AuthenticationType AuthenticationType { get; private set; }
        public string CpmFrontendUrl { get; private set; }

        /// <summary>
        /// The arguments come in a different order from the properties: names first, then access
        /// and refresh tokens. If passwordChangeRequired and cpmFrontendUrl are left out, they
        /// become false and null.
        /// </summary>
        public AuthenticatedUserDto(string userName, string displayName, string accessToken, string refreshToken, 
            AuthenticationType authenticationType, UserAccessibleSectionsDto accessibleSections,
            bool passwordChangeRequired = false, string cpmFrontendUrl = null)
        {
            UserName = userName;
            DisplayName = displayName;
            PasswordChangeRequired = passwordChangeRequired;
            AuthenticationType = authenticationType;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            AccessibleSections = accessibleSections;
            CpmFrontendUrl = cpmFrontendUrl;
        }
    }
}
