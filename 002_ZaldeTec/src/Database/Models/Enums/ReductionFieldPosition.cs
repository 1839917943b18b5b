/*
 * Reduction field side: Left is 0 and the default, Right is 1.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum ReductionFieldPosition
{
    Left,
    Right,
}
