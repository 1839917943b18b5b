/*
 * Marks an item as added, modified or deleted, numbered 0 to 2.
 */
namespace ZaldeTec.Core.Enums;

public enum ChangeType
{
    Added,

    Modified,

    Deleted
}
