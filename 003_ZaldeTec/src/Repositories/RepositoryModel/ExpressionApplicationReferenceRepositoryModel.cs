/*
 * Links an expression to an application by their ids. It carries the formula text, an optional
 * title and the variable and SQL-mode flags.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record ExpressionApplicationReferenceRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }

    public int ApplicationId { get; set; }

    public int ExpressionId { get; set; }

    /// <summary>
    /// The null! initialiser only silences nullable warnings, so the value stays null until it is
    /// assigned.
    /// </summary>
    public string FormulaText { get; set; } = null!;

    public bool IsVariable { get; set; }

    public string? Title { get; set; }

    public bool IsSqlMode { get; set; }
}
