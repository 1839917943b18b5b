/*
 * Record for one transformation step of a data set: its SortOrder position, an error flag, a type
 * string and typed TransformParameters.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models;

namespace ZaldeTec.Repositories.RepositoryModel.DataSet;

public sealed record DataSetTransformationRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public int SortOrder { get; set; }
    public bool HasError { get; set; }
    public string TransformType { get; set; }
    public TransformParameters TransformationTyped { get; set; }
}
