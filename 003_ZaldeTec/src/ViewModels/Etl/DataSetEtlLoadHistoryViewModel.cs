/*
 * Holds one ETL load history row: start time, user, numeric status, comment, and whether any
 * transfers exist.
 */
namespace ZaldeTec.ViewModels.Etl;

public class DataSetEtlLoadHistoryViewModel
{
    public int Id { get; set; }

    public DateTime DateStart { get; set; }

    public string UserName { get; set; }

    public int Status { get; set; }

    public string Comment { get; set; }

    public bool HasTransfers { get; set; }
}
