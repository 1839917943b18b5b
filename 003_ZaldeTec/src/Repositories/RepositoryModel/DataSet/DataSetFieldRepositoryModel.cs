/*
 * Record for one column of a data set, linked to it by DataSetId, with optional name and alias and
 * a DataSetFieldDataType.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.DataSet;

public sealed record DataSetFieldRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public int DataSetId { get; set; }
    public string? ColumnName { get; set; }
    public string? ColumnAlias { get; set; }
    public DataSetFieldDataType DataType { get; set; }
}
