namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Fixed values of the ETL loading.
/// </summary>
public static class ZaldeTecConstants
{
    /// <summary>
    /// How many of the newest reload journal records of one data set the journal cleanup keeps
    /// whatever their age.
    /// </summary>
    public const int MaxDataTransferJobInfoCountForDataSet = 5;
}
