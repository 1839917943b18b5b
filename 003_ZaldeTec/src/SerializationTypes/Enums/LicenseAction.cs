/*
 * License actions; undefined is 0, so hide is 1 and block 2.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum LicenseAction
{
    undefined = 0,
    hide,
    block
}
