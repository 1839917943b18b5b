namespace ZaldeTec.DataHandlers;

public static class EtlTableFieldConstants
{
    /// <summary>
    /// The service column numbering the rows of a file loaded into the warehouse.
    /// </summary>
    public const string RowIndexFieldName = "RowIndex";
}
