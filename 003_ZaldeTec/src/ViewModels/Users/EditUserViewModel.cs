namespace ZaldeTec.ViewModels.Users
{
    /// <summary>
    /// Unlike CreateUserViewModel, it carries no password fields. Id is a string and must be
    /// non-empty.
    /// </summary>
    public sealed record EditUserViewModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public int[] Groups { get; set; }
        public bool IsActive { get; set; }
        public string ActiveDirectoryUserSid { get; set; }
        public string ActiveDirectoryUserName { get; set; }
        public bool UseActiveDirectoryAuthentication { get; set; }
        /// <summary>
        /// Requires a new password at the next login, as on user creation.
        /// </summary>
        public bool ForceChangeOnLogin { get; set; }
        /// <summary>
        /// Blocks the user's active tokens and clears their session after the edit.
        /// </summary>
        public bool LogoutAllSessions { get; set; }
    }
}
