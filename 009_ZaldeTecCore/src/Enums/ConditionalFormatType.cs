/*
 * Has one member, percent, numbered 1, so the default value 0 names no member.
 */
namespace ZaldeTec.Core.Enums;

public enum ConditionalFormatType
{
    percent = 1
}
