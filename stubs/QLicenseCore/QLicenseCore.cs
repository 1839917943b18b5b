// Stand-in for QLicenseCore, the maker's licence library, which no registry serves. It holds only
// the members the project calls: the licence interface and enums that 002's entities store, the
// parse result (LicenseInfo, BIUserLicense) and LicenseHandler.ParseLicenseFromBASE64String.
// The licence check stays in force: this parser accepts no licence at all. Every call returns
// LicenseStatus.Invalid with no entity, so no licence can be uploaded, re-validated or handed
// out, and sign-in keeps refusing users without a valid licence. Nothing here can make a key or
// a licence.

namespace QLicenseCore
{
    /// <summary>
    /// A stored licence (002: UserLicense, PluginLicense). LicenseUID binds it to an installation.
    /// </summary>
    public interface ILicense
    {
        string LicenseUID { get; }
    }

    /// <summary>
    /// Result of a licence validation; stored as int in 002's UserLicense and PluginLicense.
    /// </summary>
    public enum LicenseStatus
    {
        Valid,
        Expired,
        Active,

        /// <summary>The licence was not accepted. The only status this stand-in's parser returns.</summary>
        Invalid,
    }

    /// <summary>
    /// Activation state of a licence as the licence file carries it.
    /// </summary>
    public enum BILicenseStatuses
    {
        Activated,
    }

    /// <summary>
    /// Licence types, stored as int in 002's UserLicense, PluginLicense and LicenseRule. The first
    /// eight are the set LicensesService and LicenseTypeHelper work with; the others are the further
    /// names the code uses.
    /// </summary>
    public enum BILicenseTypes
    {
        None,
        Base,
        Pro,
        Analyst,
        ProAnalyst,
        CPM,
        ExternalUser,
        Anonymous,

        none,
        user,
        Basic,
        MicroBase,
        Professional,
        BIPro,
        BIPRO,
        BIProSites,
        BIENDU,
        PIXBIPRO,
        PIXBIPRORENEWER,
        ZALDETECPro,
        Enterprise,
        Viewer,
        ReadOnly,
        Explorer,
        Free,
        FreeVersion,
        FREEFORREAD,
        Trial,
        NFR,
        Nfr,
        Standart,
        RTL,
        PPU,
        MeetupManager,
        lic,
    }

    /// <summary>
    /// What ParseLicenseFromBASE64String found: the status, the licence entity when it is valid,
    /// and a message.
    /// </summary>
    public sealed class LicenseInfo
    {
        public LicenseStatus Status { get; set; }

        public Entities.LicenseEntity Entity { get; set; }

        public string ValidationMsg { get; set; }
    }

    public static class LicenseHandler
    {
        /// <summary>
        /// The real library checks the licence text against the public key and the installation's
        /// licence UID. This stand-in cannot check anything, so it refuses every licence.
        /// </summary>
        public static LicenseInfo ParseLicenseFromBASE64String(Type[] licenseTypes, string base64License, byte[] publicKey, string licenseUid)
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.Invalid,
                Entity = null,
                ValidationMsg = "The licence cannot be validated: QLicenseCore is not available in this build.",
            };
        }

        public static LicenseInfo ParseLicenseFromBASE64String(Type licenseType, string base64License, byte[] publicKey, string licenseUid)
        {
            return ParseLicenseFromBASE64String(new[] { licenseType }, base64License, publicKey, licenseUid);
        }
    }
}

namespace QLicenseCore.Entities
{
    /// <summary>
    /// A licence as a licence file describes it; ID is its UID.
    /// </summary>
    public abstract class LicenseEntity
    {
        public string ID { get; set; }
    }
}

namespace QLicenseCore.Entities.Impl
{
    /// <summary>
    /// A user licence as a licence file describes it.
    /// </summary>
    public class BIUserLicense : LicenseEntity
    {

        public BILicenseTypes BILicenseType { get; set; }

        public bool SpecialGraphEnabled { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime StopDate { get; set; }
    }
}
