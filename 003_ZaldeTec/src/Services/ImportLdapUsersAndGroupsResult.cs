/*
 * Holds the outcome of an LDAP import: one read-only list of per-item results for groups and
 * another for users.
 */
using System.Collections.Generic;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public record ImportLdapUsersAndGroupsResult(IReadOnlyList<ActiveDirectoryDataOperationResult<UserGroupDto>> GroupResults, IReadOnlyList<ActiveDirectoryDataOperationResult<ZaldeTecUser>> UserResults);
