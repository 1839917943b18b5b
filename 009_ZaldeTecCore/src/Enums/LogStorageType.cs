/*
 * Where logs are kept: Tables (1) or a CEF file (2); a value of 0 names neither.
 */
namespace ZaldeTec.Core.Enums;

public enum LogStorageType
{
    Tables = 1,
    CefFile = 2
}
