/*
 * Incremental transfer modes numbered 1 to 3; zero names no mode.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum IncrementalTransferMode
{
    Simple = 1,
    ByField,
    ByFieldAndOffset,
}
