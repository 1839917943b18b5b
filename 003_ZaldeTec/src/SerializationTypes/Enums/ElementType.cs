/*
 * Element kinds: column is 0, which is also the default, and row is 1.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum ElementType
{
    column = 0,
    row
}
