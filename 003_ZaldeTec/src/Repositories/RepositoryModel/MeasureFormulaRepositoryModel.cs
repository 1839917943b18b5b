/*
 * Stored measure belonging to a dashboard item, holding its formula, measure type and the data set
 * field ids it draws on; its members are grouped by the interfaces they satisfy.
 */
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.RepositoryModel;

public record MeasureFormulaRepositoryModel : IMeasureRepositoryModel
{
    #region IEntity
    public int Id { get; set; }
    #endregion

    public string Title { get; set; } = default!;

    public bool IsSystem { get; set; }

    public int DashboardItemId { get; set; }
    public string? FlatDataKey { get; set; }

    #region IRepositoryModel

    #region IFieldRepositoryModel
    public List<int> DataSetFieldIds { get; set; } = default!;
    #endregion

    public string Formula { get; set; } = default!;
    /// <summary>
    /// Nullable, so a measure can be stored without a linked expression.
    /// </summary>
    public int? ExpressionId { get; set; }
    public bool IsSqlMode { get; set; }
    public MeasureType MeasureType { get; set; }
    public int? Order { get; set; }
    #endregion
}
