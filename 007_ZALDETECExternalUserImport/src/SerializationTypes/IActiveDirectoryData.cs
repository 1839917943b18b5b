/*
 * Describes a directory entry by name, optional SID, distinguished name and parent group name.
 */
namespace ZALDETEC.ExternalUserImport.SerializationTypes;

public interface  IActiveDirectoryData
{
    public string Name { get; set; }
    public string? Sid { get; set; }
    public string ParentGroupName { get; set; }
    public string DistinguishedName { get; set; }
    
}
