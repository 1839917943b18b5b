/*
 * Describes one measure of a dashboard item: its data set field ids, measure type, optional
 * expression id or formula, an SQL-mode flag and an optional order. Unlike the dimension model,
 * the title may be null.
 */
namespace ZaldeTec.Repositories.RepositoryModel;

using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Repositories.RepositoryModel.Interface;

public record PublicMeasureRepositoryModel : IMeasureRepositoryModel
{
    public int Id { get; set; }

    public string? Title { get; set; }

    public bool IsSystem { get; set; }

    public int DashboardItemId { get; set; }

    public string FlatDataKey { get; set; } = null!;

    /// <summary>
    /// Starts null despite its non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public List<int> DataSetFieldIds { get; set; } = null!;

    public int? ExpressionId { get; set; }

    public string? Formula { get; set; }

    public bool IsSqlMode { get; set; }

    public MeasureType MeasureType { get; set; }

    public int? Order { get; set; }
}
