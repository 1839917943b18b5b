/*
 * Its sole member is percent = 1, so the default value 0 has no name.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ConditionalFormatType
    {
        percent = 1
    }
}
