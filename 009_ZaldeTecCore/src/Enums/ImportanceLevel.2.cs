/*
 * Severity levels in rising order: Info 0, Warn 1, Error 2.
 */
namespace ZaldeTec.Core.Enums;

public enum ImportanceLevel
{
    Info,
    Warn,
    Error
}
