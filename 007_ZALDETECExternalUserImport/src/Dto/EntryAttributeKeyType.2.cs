/*
 * Nine named keys, numbered zero to eight in declaration order, with no explicit values.
 */
namespace ZALDETEC.ExternalUserImport.DTO
{
    public enum EntryAttributeKeyType
    {
        AccountName,
        ObjectSID,
        GroupMembership,
        Name,
        Mail,
        DisplayName,
        ObjectClass,
        Person,
        Group
    }
}
