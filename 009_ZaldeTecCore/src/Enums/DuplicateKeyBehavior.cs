/*
 * Chooses what happens when a key repeats: throw (0, the default), replace, or skip.
 */
namespace ZaldeTec.Core.Enums;

public enum DuplicateKeyBehavior
{
    ThrowException = 0,

    Replace = 1,

    Skip = 2
}
