/*
 * Exception kinds; None is 0, so an unset value reads as None.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum ExceptionType
{
    None = 0,   
    UnknownDatabase,
    UnknownSchema,
    UnknownTable,
    NoCommonType,
    TypeMismatch
}
