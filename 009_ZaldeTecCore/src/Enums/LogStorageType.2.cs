/*
 * Log storage kinds, Tables = 1 and CefFile = 2; zero matches neither.
 */
namespace ZaldeTec.Core.Enums;

public enum LogStorageType
{
    Tables = 1,
    CefFile = 2,
}
