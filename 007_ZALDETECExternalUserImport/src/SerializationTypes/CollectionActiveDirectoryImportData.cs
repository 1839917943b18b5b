using System.Collections.ObjectModel;


namespace ZALDETEC.ExternalUserImport.SerializationTypes;

/// <summary>
///     Serialization wrapper for Active Directory Import data.
/// </summary>
public sealed class CollectionActiveDirectoryImportData
{
    /// <summary>
    /// Serialization wrapper for Active Directory Import data.
    /// </summary>
    public CollectionActiveDirectoryImportData()
    {
        // Both lists start empty so a new instance can be enumerated and counted without a null
        // check.
        ImportData = [];
        ConnectorIds = [];
    }

    /// <summary>
    ///     Collection of Active Directory Import data.
    /// </summary>
    public List<ActiveDirectoryImportData> ImportData { get; set; }

    /// <summary>
    ///   Collection of Connector IDs.
    /// </summary>
    public List<int> ConnectorIds { get; set; }

    /// <summary>
    ///   Checks if the collection is empty.
    /// </summary>
    /// <returns></returns>
    public bool IsEmpty()
    {
        // A null list compares as null, not 0, so this branch is taken only for a non-null empty
        // list.
        if (ImportData?.Count == 0)
        {
            return true;
        }

        // True only when every domain entry has neither groups nor users, so a list of entries
        // that are all empty still counts as empty. Each entry's two lists must be non-null.
        return ImportData!.All(data => data.ActiveDirectoryImportedGroups.Count == 0 && data.ActiveDirectoryImportedUsers.Count == 0);
    }

}


/// <summary>
///     Serialization wrapper for single domain Active Directory Import data.
/// </summary>
public sealed class ActiveDirectoryImportData
{
    /// <summary>
    ///     Single Active Directory Import data.
    /// </summary>
    public ActiveDirectoryImportData()
    {
        // Both lists start empty so IsEmpty can read Count on a new entry.
        ActiveDirectoryImportedGroups = [];
        ActiveDirectoryImportedUsers = [];
    }

    /// <summary>
    ///     Import collection of active directory groups.
    /// </summary>
    public List<ActiveDirectoryGroupData> ActiveDirectoryImportedGroups { get; set; }

    /// <summary>
    ///     Import collection of active directory users.
    /// </summary>
    public List<ActiveDirectoryUserData> ActiveDirectoryImportedUsers { get; set; }
}


/// <summary>
///     Serialization wrapper for Active Directory Import data. Unfortunately, we can't use
///     <see cref="!:SecurityIdentifier" /> due to its unsupported serialization. We need to wrap the sid string.
/// </summary>
public sealed class ActiveDirectoryGroupData : IActiveDirectoryData
{
    /// <summary>
    /// The Group name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The Group SID.
    /// </summary>
    public string Sid { get; set; }

    /// <summary>
    /// The Group parent group name.
    /// </summary>
    public string ParentGroupName { get; set; }

    /// <summary>
    /// The Group distinguished name.
    /// </summary>
    public string DistinguishedName { get; set; }
}

/// <summary>
///  Serialization wrapper for Active Directory Import data. Unfortunately, we can't use <see
///  cref="!:SecurityIdentifier" /> due to its unsupported serialization. We need to wrap the sid string.
/// </summary>
public sealed class ActiveDirectoryUserData : IActiveDirectoryData
{

    /// <summary>
    ///     The user name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     The user display name.
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    ///     The user SID.
    /// </summary>
    public string Sid { get; set; }

    /// <summary>
    ///     The user main group name.
    /// </summary>
    public string ParentGroupName { get; set; }

    /// <summary>
    ///     The user distinguished name.
    /// </summary>
    public string DistinguishedName { get; set; }

    /// <summary>
    ///     SAM User Account Name
    /// </summary>
    public string SAmAccountName { get; set; }

    /// <summary>
    ///     The user email.
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    ///     The user group hierarchy.
    /// </summary>
    public string GroupHierarchy { get; set; }

    /// <summary>
    ///  Collection of group names. Note that we keep track only of directly assigned (parent) and not all nested groups.
    /// </summary>
    public IEnumerable<string> Groups { get; set; }
}
