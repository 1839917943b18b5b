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
    }
}
