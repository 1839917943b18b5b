/*
 * Severity of a message, rising from Info at 0 through Warn to Error at 2.
 */
namespace ZaldeTec.Core.Enums;

public enum ImportanceLevel
{
    Info = 0,
    Warn,
    Error
}
