/*
 * Calendar source kinds; Manual is 0, so an unset value reads as Manual.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum CalendarType
{
    Manual = 0,
    Field = 1
}
