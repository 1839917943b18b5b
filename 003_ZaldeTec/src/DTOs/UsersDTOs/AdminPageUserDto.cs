/*
 * Positional record holding one user row for the admin page, including its license type.
 */
using QLicenseCore;

namespace ZaldeTec.DTOs.UsersDTOs;

public sealed record AdminPageUserDto(string Id, string Name, string DisplayName, BILicenseTypes LicenseType);
