using ZaldeTec.Database.Entities.Identity;
using QLicenseCore;

namespace ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo
{
    /// <summary>
    /// What the access checkers and the rules' user filters know about the user of a scope: the
    /// user row with its groups, the licence type in force, whether a base licence is active, the
    /// admin flag and, for a shared-link (ticket) user, the resources the ticket opens.
    /// </summary>
    public sealed class UserInfo
    {
        /// <summary>
        /// The user's id; every shared-link user carries the same fixed id "TicketUser".
        /// </summary>
        public string UserId { get; init; }

        /// <summary>
        /// The user row with its groups (the group filters of the rules read them); null for a
        /// shared-link user.
        /// </summary>
        public ZaldeTecUser? User { get; init; }

        /// <summary>
        /// Type of the licence in force (Valid) that the user holds; None without one.
        /// </summary>
        public BILicenseTypes LicenseType { get; init; }

        /// <summary>
        /// Whether the user holds a Free licence in force, which counts as the base licence.
        /// </summary>
        public bool HasActiveBaseLicense { get; init; }

        public bool IsAdmin { get; init; }

        /// <summary>
        /// Last change made to the user, for the "modified by" user filter; nothing records it yet,
        /// so it stays null and that filter matches no one.
        /// </summary>
        public UserModificationLog? LastModifiedUserLog { get; init; }

        /// <summary>
        /// Resources a shared-link ticket opens for reading; null for a signed-in user.
        /// </summary>
        public ReadAllowedSharedResourcesInfo? ReadAllowedSharedResources { get; set; }
    }

    /// <summary>
    /// Who made the last change to a user.
    /// </summary>
    public sealed class UserModificationLog
    {
        public string? ModifiedBy { get; init; }
    }
}
