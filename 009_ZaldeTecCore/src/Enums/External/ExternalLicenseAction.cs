/*
 * License action on a resource: undefined by default, otherwise hide or block.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalLicenseAction
    {
        undefined = 0,
        hide = 1,
        block = 2,
    }
}
