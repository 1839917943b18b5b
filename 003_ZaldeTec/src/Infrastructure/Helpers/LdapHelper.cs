/*
 * Collects a user's group ids and Active Directory details into one ActiveDirectoryData object.
 * Group ids and the AD flag are always filled. The AD login id, display name and parent group are
 * filled only when the user's claim enables AD and a login from the "Active Directory" provider
 * exists.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services;
using ZaldeTec.UserAuth;

namespace ZaldeTec.Infrastructure.Helpers;

public static class LdapHelper
{
    public sealed class ActiveDirectoryData
    {
        public string Id { get; set; }
    
        public string UserName { get; set; }

        public bool UsesActiveDirectory { get; set; }

        public List<int> UserGroupIds { get; set; }

        public string ParentGroup { get; set; }
    }

    public static async Task<ActiveDirectoryData> GetActiveDirectoryDataAsync(
        ZaldeTecUser user,
        UserManager<ZaldeTecUser> userManager,
        UsersService usersService,
        IUserGroupRelationshipsService groupService)
    {
        var claimsHelper = new UserClaimsHelper(userManager, user);
        var userGroupIds = await groupService.GetUserGroupsIdsAsync(user.Id);
        bool useAD = await claimsHelper.GetActiveDirectoryAuthClaim();
        var activeDirectoryData = new ActiveDirectoryData
        {
            UsesActiveDirectory = useAD,
            UserGroupIds = userGroupIds,
        };
        if (useAD)
        {
            var logins = await userManager.GetLoginsAsync(user);
            var adUserLogin = logins.FirstOrDefault(f => f.LoginProvider == "Active Directory");
            // ParentGroup is the first comma-separated part of the hierarchy claim, so
            // "Sales,Europe" gives "Sales", and a missing claim gives null.
            var parentGroup = (await claimsHelper.GetActiveDirectoryGroupHierarchyClaim())?.Split(",")[0];
            if (adUserLogin != null)
            {
                activeDirectoryData.Id = adUserLogin.ProviderKey;
                activeDirectoryData.UserName = adUserLogin.ProviderDisplayName;
                activeDirectoryData.ParentGroup = parentGroup;
            }
        }

        return activeDirectoryData;
    }
}
