/*
 * Record for one data set parameter: an int Id and a name and value, both of which may be null.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.DataSet;

public sealed record DataSetParameterRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
}
