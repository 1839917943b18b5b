/*
 * Abstract base entity for an ETL table: an integer key, its data source and table type, the owner
 * id, creation and modification stamps, and a list of data transfer job records.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Models.ETL;

public abstract class EtlTable
{
    [Key]
    public int Id { get; set; }

    public DataSource DataSource { get; set; }

    public EtlTableType Type { get; set; }

    public string OwnerId { get; set; }

    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Both modification fields are nullable, so a row with no recorded edit holds null in each.
    /// </summary>
    public DateTime? DateModified { get; set; }
    public string? ModifiedBy { get; set; }

    public List<DataTransferJobInfo> DataTransferJobInfos { get; set; }
}
