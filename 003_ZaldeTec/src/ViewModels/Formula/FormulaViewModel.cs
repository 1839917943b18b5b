namespace ZaldeTec.ViewModels.Formula;

/// <summary>
/// Request to create or change a formula (expression) of an application.
/// </summary>
public record FormulaViewModel
{
    /// <summary>
    /// Public (external) id of the application.
    /// </summary>
    public Guid ApplicationId { get; set; }

    public string Title { get; set; }

    /// <summary>
    /// Text of the formula.
    /// </summary>
    public string Formula { get; set; }

    /// <summary>
    /// The formula is written in SQL rather than in the formula language.
    /// </summary>
    public bool IsSqlMode { get; set; }
}
