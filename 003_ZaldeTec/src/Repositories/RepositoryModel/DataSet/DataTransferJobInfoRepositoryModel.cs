using System;
using System.Collections.Generic;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel.DataSet;

public record DataTransferJobInfoRepositoryModel : IRepositoryModel<int>
{
    /// <inheritdoc />
    public int Id
    {
        get;
        set;
    }

    public int EtlTableId
    {
        get;
        set;
    }

    /// <summary>
    /// User who started the data transformation.
    /// </summary>
    public string UserId { get; init; }

    /// <summary>
    /// Start datetime of the job.
    /// </summary>
    public DateTime DateStart { get; init; }

    /// <summary>
    /// Finish datetime of the job, if done.
    /// </summary>
    public DateTime? DateEnd { get; init; }

    public DataTransferJobStatus Status { get; init; }

    public string Comment { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so equal contents in separate lists still
    /// leave two job infos unequal.
    /// </summary>
    public List<int> Transformations { get; init; }
    public string DatasetQuery { get; init; }
    /// <summary>
    /// Settable, unlike the other data members, so logs can be attached after the record is built.
    /// </summary>
    public List<DataTransferLogRepositoryModel> DataTransferLogs { get; set; }
}
