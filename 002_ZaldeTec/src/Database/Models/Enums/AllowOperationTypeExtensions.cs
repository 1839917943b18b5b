/*
 * Turns each AllowOperationType value into a single-letter code, and throws for any value outside
 * the nine it lists.
 */
namespace ZaldeTec.Database.Models.Enums;

public static class AllowOperationTypeExtensions
{
    public static string ToDescription(this AllowOperationType value)
    {
        // The letters are not always initials: Duplicate gives T, ChangeOwner gives O and
        // ExportData gives A, so each of the nine codes stays distinct.
        return value switch
        {
            AllowOperationType.Read => "R",
            AllowOperationType.Create => "C",
            AllowOperationType.Update => "U",
            AllowOperationType.Delete => "D",
            AllowOperationType.Export => "E",
            AllowOperationType.Duplicate => "T",
            AllowOperationType.Publish => "P",
            AllowOperationType.ChangeOwner => "O",
            AllowOperationType.ExportData => "A",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown AllowOperationType value.")
        };
    }
}
