/*
 * Three save choices with values 0 to 2; NotSave is default(SaveOption).
 */
namespace ZaldeTec.Models.Enums;

public enum SaveOption
{
    NotSave,
    Save,
    WithoutTriggers
}
