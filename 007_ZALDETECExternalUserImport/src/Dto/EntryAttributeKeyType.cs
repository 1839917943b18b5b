/*
 * Lists attribute key kinds, numbered 0 to 8 by declaration order.
 */
namespace ZALDETEC.ExternalUserImport.DTO;

public enum EntryAttributeKeyType
{
    AccountName,//0
    ObjectSID,//1
    GroupMembership,//2
    Name,//3
    Mail,//4
    DisplayName,//5
    ObjectClass,//6
    Person,//7
    Group//8
}
