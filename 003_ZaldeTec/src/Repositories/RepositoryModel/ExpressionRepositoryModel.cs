/*
 * Stored expression with formula text, a title and two flags, keyed by an integer id; the string
 * properties start null until assigned.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;
public sealed record ExpressionRepositoryModel : IEntity<int>
{
    public int Id { get; set; }
    public string FormulaText { get; set; } = default!;
    public string Title { get; set; } = default!;
    public bool IsSqlMode { get; set; }
    public bool SaveWithErrors { get; set; }
}
