/*
 * Serializable containers for data imported from Active Directory. A collection holds per-source
 * import entries alongside connector ids, and each entry holds lists of imported groups and users.
 * The constructors start every list empty, so callers can add items without null checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZALDETEC.ExternalUserImport.SerializationTypes
{
    public sealed class CollectionActiveDirectoryImportData
    {
        public CollectionActiveDirectoryImportData()
        {
            ImportData = new List<ActiveDirectoryImportData>();
            ConnectorIds = new List<int>();
        }

        public List<ActiveDirectoryImportData> ImportData { get; set; }
        public List<int> ConnectorIds { get; set; }

        /// <summary>
        /// Returns true when there are no entries, or when every entry has zero groups and zero
        /// users. For example, a single entry with no groups but two users gives false.
        /// </summary>
        public bool IsEmpty()
        {
            if (ImportData is { Count: 0 }) return true;
            return ImportData.All(data => data.ActiveDirectoryImportedGroups.Count == 0 && data.ActiveDirectoryImportedUsers.Count == 0);
        }
    }

    public sealed class ActiveDirectoryImportData
    {
        public ActiveDirectoryImportData()
        {
            ActiveDirectoryImportedGroups = new List<ActiveDirectoryGroupData>();
            ActiveDirectoryImportedUsers = new List<ActiveDirectoryUserData>();
        }

        public List<ActiveDirectoryGroupData> ActiveDirectoryImportedGroups { get; set; }
        public List<ActiveDirectoryUserData> ActiveDirectoryImportedUsers { get; set; }
    }

    public sealed class ActiveDirectoryGroupData : IActiveDirectoryData
    {
        public string Name { get; set; }
        public string Sid { get; set; }
        public string ParentGroupName { get; set; }
        public string DistinguishedName { get; set; }
    }

    public sealed class ActiveDirectoryUserData : IActiveDirectoryData
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Sid { get; set; }
        public string ParentGroupName { get; set; }
        public string DistinguishedName { get; set; }
        public string SAmAccountName { get; set; }
        public string Email { get; set; }
        public string GroupHierarchy { get; set; }
        /// <summary>
        /// No constructor sets this property, so it stays null until it is assigned.
        /// </summary>
        public IEnumerable<string> Groups { get; set; }
    }
}
