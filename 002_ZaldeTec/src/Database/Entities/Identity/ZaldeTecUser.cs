/*
 * Identity user extended with groups, last login, creation and block dates, an active flag and a
 * display name.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Database.Entities.GeoAnalytics;

namespace ZaldeTec.Database.Entities.Identity;

public sealed class ZaldeTecUser : IdentityUser
{
    /// <summary>
    /// Initialized to an empty list, so a new user starts with a non-null collection.
    /// </summary>
    [NotAuditable]
    public List<Group> UserGroups { get; set; } = [];


    public ZaldeTecUser() : base() { }
    public ZaldeTecUser(string userName) : base(userName) { }

    [NotAuditable]
    public DateTime? LastLoginDate { get; set; }

    /// <summary>
    /// The override forwards get and set to the base stamp so the property can carry NotAuditable.
    /// </summary>
    [NotAuditable]
    public override string ConcurrencyStamp { get => base.ConcurrencyStamp; set => base.ConcurrencyStamp = value; }
    
    public DateTime? DateCreated { get; set; }
    
    public bool IsActive { get; set; }
    
    public DateTime? BlockedUntil { get; set; }
    
    public string DisplayName { get; set; }
}
