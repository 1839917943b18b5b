/*
 * Three choices for a duplicate key; ThrowException is zero and the default.
 */
namespace ZaldeTec.Core.Enums;

public enum DuplicateKeyBehavior
{
    ThrowException,
    Replace,
    Skip
}
