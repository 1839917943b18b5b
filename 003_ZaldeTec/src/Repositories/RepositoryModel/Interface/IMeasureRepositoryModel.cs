/*
 * Measure field that adds a formula, an optional expression id, an SQL-mode flag and a measure
 * type.
 */
using ZaldeTec.Core.Enums.DataConfigs;

namespace ZaldeTec.Repositories.RepositoryModel.Interface;

public interface IMeasureRepositoryModel : IFieldRepositoryModel {
    int? ExpressionId { get; set; }
    string Formula { get; set; }
    bool IsSqlMode { get; set; }
    MeasureType MeasureType { get; set; }
}
