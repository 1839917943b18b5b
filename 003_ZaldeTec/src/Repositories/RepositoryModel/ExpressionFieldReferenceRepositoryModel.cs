/*
 * Row linking an expression to a data set field by integer ids, with its own copy of the formula
 * text, title and SQL-mode flag.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record ExpressionFieldReferenceRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public int DataSetFieldId { get; set; }
    public int ExpressionId { get; set; }
    public string FormulaText { get; set; } = default!;
    public string Title { get; set; } = default!;
    public bool IsSqlMode { get; set; }
}
