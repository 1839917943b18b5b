/*
 * Save modes with explicit values; NotSave is 0, so it is the default.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum SaveOption
{
    NotSave = 0,
    Save = 1,
    WithoutTriggers = 2
}
