/*
 * Carries one dimension field of a dashboard item between repositories and callers, with its
 * title, flat data key, dimension type, optional order and the ids of the data set fields behind
 * it.
 */
namespace ZaldeTec.Repositories.RepositoryModel;

using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Repositories.RepositoryModel.Interface;

public record DimensionRepositoryModel : IFieldRepositoryModel
{
    public int Id { get; set; }
    public string Title { get; set; } = null!;
    public bool IsSystem { get; set; }
    public int DashboardItemId { get; set; }
    public string FlatDataKey { get; set; } = null!;

    public List<int> DataSetFieldIds { get; set; } = null!;

    /// <summary>
    /// Reads only the first id in the list. It is null when the list is null, and it throws
    /// ArgumentOutOfRangeException when the list is empty.
    /// </summary>
    public int? DataSetFieldId => DataSetFieldIds?[0];

    public DimensionType DimensionType { get; set; }

    public int? Order { get; set; }
}
