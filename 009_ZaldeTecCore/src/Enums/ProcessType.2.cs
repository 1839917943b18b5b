/*
 * Ordinary is 1, so Background and IllegalBackground become 2 and 3.
 */
namespace ZaldeTec.Core.Enums;

public enum ProcessType
{
    Ordinary = 1,
    Background,
    IllegalBackground
}
