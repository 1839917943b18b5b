/*
 * Three query categories, with Unknown at zero as the default value.
 */
namespace ZALDETEC.ExternalUserImport.Enums
{
    public enum LdapQueryKind
    {
        Unknown,
        Users,
        Groups
    }
}
