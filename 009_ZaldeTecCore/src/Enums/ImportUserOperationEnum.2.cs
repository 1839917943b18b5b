/*
 * Import operation codes 1 to 9, each set explicitly; zero, the default value, matches none.
 */
namespace ZaldeTec.Core.Enums;

public enum ImportUserOperationEnum
{
    DoImportEvvivioUser = 1,
    DoImportGroupUser = 2,
    DoImportLogin = 3,
    DoImportAuthClaim = 4,
    DoImportExternalHierarchy = 5,
    DoImportExternalName = 6,
    DoImportUserPersonalDirectory = 7,
    DoImportReferencesConnector = 8,
    DoImportActivateUser = 9
}
