/*
 * Flat user record holding identity and contact fields, the Ad-prefixed fields, admin roles, two
 * separate activity flags, nullable timestamps, license type, groups as a single string and a list
 * of PersonalUserConnector entries.
 */
namespace ZaldeTec.ViewModels.Paginator
{
    public class User
    {
        public string Id { get; set; }

        public string UserName { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public bool IsAd { get; set; }

        public string AdDirectory { get; set; }

        public string AdId { get; set; }

        public List<string> AdminRoles { get; set; }

        public bool Inactive { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Creation, modification and last-login dates are nullable, so a user may lack any of
        /// them.
        /// </summary>
        public DateTime? DateCreated { get; set; }

        public DateTime? DateModified { get; set; }

        public string ModifiedBy { get; set; }

        public string LicenseType { get; set; }

        public string UserGroups { get; set; }

        public List<PersonalUserConnector> UserConnectors { get; set; }
        
        public bool IsPasswordless { get; set; }

        public DateTime? LastLoginDate { get; set; }
    }
}
