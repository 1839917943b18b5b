/*
 * Reads and writes a fixed set of claims on one user through ASP.NET Core Identity's UserManager,
 * holding each claim value as a string. Add methods always append a new claim. Update methods go
 * through a shared helper that replaces, removes or adds the first claim of a type, and Get
 * methods read that first claim back and convert it. Booleans are stored via bool.ToString, groups
 * as comma-separated integers, and the last password change as a round-trip date string; the
 * getters parse those same formats. The manager and user are fixed at construction.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Database.Entities.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth
{
    public sealed class UserClaimsHelper
    {
        /// <summary>
        /// Claim type names; the two public ones let other code look these claims up directly.
        /// </summary>
        public const string GROUPS_TYPE = "Groups";
        public const string PASSWORD_CHANGE_REQUIRED_TYPE = "PasswordChangeRequired";
        private const string ACTIVE_DIRECTORY_AUTH_TYPE = "ActiveDirectoryAuthentication";
        private const string ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE = "ActiveDirectoryGroupHierarchy";
        private const string ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE = "ActiveDirectoryDistinguishedName";
        private const string ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME = "ActiveDirectorySAMAccountName";
        private const string LAST_PASSWORD_CHANGE_DATE_TYPE = "LastPasswordChange";

        private readonly UserManager<ZaldeTecUser> _userManager;
        /// <summary>
        /// Every read and write targets this user; only GetGroupsClaim checks it for null.
        /// </summary>
        private readonly ZaldeTecUser _user;

        public UserClaimsHelper(UserManager<ZaldeTecUser> userManager, ZaldeTecUser user)
        {
            _userManager = userManager;
            _user = user;
        }

        /// <summary>
        /// Adds without looking for an existing claim of the type, so repeated calls leave several
        /// claims, and the getters and updaters only see the first one.
        /// </summary>
        public Task<IdentityResult> AddPassChangeRequiredClaim(bool value)
        {
            return _userManager.AddClaimAsync(_user, new Claim(PASSWORD_CHANGE_REQUIRED_TYPE, value.ToString()));
        }

        public Task<IdentityResult> AddGroupsClaim(IEnumerable<int> value)
        {
            // A list of 3 and 7 is stored as 3,7; an empty sequence gives an empty value.
            return _userManager.AddClaimAsync(_user, new Claim(GROUPS_TYPE, string.Join(",", value)));
        }

        public Task<IdentityResult> AddActiveDirectoryAuthClaim(bool value)
        {
            return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_AUTH_TYPE, value.ToString()));
        }

        public Task<IdentityResult> AddActiveDirectoryGroupHierarchyClaim(string value)
        {
            return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE, value));
        }

        public Task<IdentityResult> AddActiveDirectoryDistinguishedNameClaim(string value)
        {
            return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE, value));
        }

        public Task<IdentityResult> AddActiveDirectorySAmAccountNameClaim(string value)
        {
            return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME, value));
        }

        public async Task UpdatePassChangeRequiredClaim(bool newValue)
        {
            await UpdateUserClaimByType(PASSWORD_CHANGE_REQUIRED_TYPE, newValue.ToString());
        }

        public async Task UpdateActiveDirectoryAuthClaim(bool newValue)
        {
            await UpdateUserClaimByType(ACTIVE_DIRECTORY_AUTH_TYPE, newValue.ToString());
        }

        public async Task UpdateActiveDirectoryGroupHierarchyClaim(string newValue)
        {
            await UpdateUserClaimByType(ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE, newValue);
        }
        
        public async Task UpdateActiveDirectoryDistinguishedNameClaim(string newValue)
        {
            await UpdateUserClaimByType(ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE, newValue);
        }

        public async Task UpdateActiveDirectorySAmAccountNameClaim(string newValue)
        {
            await UpdateUserClaimByType(ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME, newValue);
        }

        public async Task UpdateLastPasswordChangeDateClaim(DateTime? newValue)
        {
            // The O format keeps the kind marker, so a UTC value ends in Z; a null value removes
            // the claim.
            await UpdateUserClaimByType(LAST_PASSWORD_CHANGE_DATE_TYPE, newValue?.ToString("O"));
        }

        /// <summary>
        /// Only the first claim of the type is considered. If it exists and differs, an empty or
        /// null new value removes it and any other value replaces it, for example False becoming
        /// True. If none exists, a non-empty value is added. Equal values, or a missing claim with
        /// an empty new value, change nothing.
        /// </summary>
        private async Task UpdateUserClaimByType(string type, string newValue)
        {
            var oldValue = (await _userManager.GetClaimsAsync(_user))?.FirstOrDefault(f => f.Type == type);
            if (oldValue != null && oldValue.Value != newValue)
            {
                if (string.IsNullOrEmpty(newValue))
                {
                    await _userManager.RemoveClaimAsync(_user, oldValue);
                }
                else
                {
                    await _userManager.ReplaceClaimAsync(_user, oldValue, new Claim(type, newValue));
                }
            }
            else if (oldValue == null && !string.IsNullOrEmpty(newValue))
            {
                await _userManager.AddClaimAsync(_user, new Claim(type, newValue));
            }
        }

        public async Task UpdateGroupsClaim(List<int> newValue)
        {
            // A null or empty list removes any existing claim instead of storing an empty value.
            if (newValue != null && newValue.Count > 0)
            {
                var stringValue = string.Join(",", newValue);
                await UpdateUserClaimByType(GROUPS_TYPE, stringValue);
            }
            else
            {
                var claims = await _userManager.GetClaimsAsync(_user);
                var oldValue = claims?.FirstOrDefault(f => f.Type == GROUPS_TYPE);
                if (oldValue != null)
                {
                    await _userManager.RemoveClaimAsync(_user, oldValue);
                }
            }
        }

        public Task<bool> GetPassChangeRequiredClaim()
        {
            return GetBoolUserClaimByType(PASSWORD_CHANGE_REQUIRED_TYPE);
        }

        public Task<bool> GetActiveDirectoryAuthClaim()
        {
            return GetBoolUserClaimByType(ACTIVE_DIRECTORY_AUTH_TYPE);
        }

        public Task<string> GetActiveDirectoryGroupHierarchyClaim()
        {
            return GetStringValueFromClaimsByType(ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE);
        }

        public Task<string> GetActiveDirectoryDistinguishedNameClaim()
        {
            return GetStringValueFromClaimsByType(ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE);
        }

        public Task<string> GetActiveDirectorySAmAccountNameClaim()
        {
            return GetStringValueFromClaimsByType(ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME);
        }

        private async Task<string> GetStringValueFromClaimsByType(string type)
        {
            var claims = await _userManager.GetClaimsAsync(_user);
            var claim = claims?.FirstOrDefault(f => f.Type == type);
            return claim?.Value;
        }

        private async Task<bool> GetBoolUserClaimByType(string type)
        {
            var claims = await _userManager.GetClaimsAsync(_user);
            var claim = claims?.FirstOrDefault(f => f.Type == type);
            // A missing claim reads as false. bool.Parse accepts the True or False text written by
            // the setters, ignoring case, and throws on anything else.
            return claim != null && bool.Parse(claim.Value);
        }

        public async Task<List<int>> GetGroupsClaim()
        {
            // A null user gives an empty list without querying the manager.
            var groups = new List<int>();

            if (_user != null)
            {
                var claims = await _userManager.GetClaimsAsync(_user);
                var claim = claims?.FirstOrDefault(f => f.Type == GROUPS_TYPE);
                // An empty value is skipped because splitting it would give one empty entry, which
                // int.Parse rejects.
                if (claim != null && !string.IsNullOrEmpty(claim.Value))
                {
                    // The text 3,7 becomes a list of 3 and 7; a non-numeric entry makes int.Parse
                    // throw.
                    groups.AddRange(claim.Value.Split(",").Select(s => int.Parse(s)));
                }
            }
            
            return groups;
        }

        public async Task<DateTime?> GetLastPasswordChangeDateClaim()
        {
            var claims = await _userManager.GetClaimsAsync(_user);
            var claim = claims?.FirstOrDefault(f => f.Type == LAST_PASSWORD_CHANGE_DATE_TYPE);
            // DateTime.Parse returns local time for text carrying Z or an offset, and
            // ToUniversalTime turns it back into UTC; a missing claim gives null.
            return claim == null ? null : DateTime.Parse(claim.Value).ToUniversalTime();
        }
    }
}
