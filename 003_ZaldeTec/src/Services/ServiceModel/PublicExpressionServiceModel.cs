namespace ZaldeTec.Services.ServiceModel;

public sealed record PublicExpressionServiceModel
{
    public required int ExpressionPublicReferenceId { get; set; }

    public required int ExpressionId { get; set; }

    public required int ApplicationId { get; set; }

    /// <summary>
    /// Required yet nullable: every initializer must assign it, even if only null.
    /// </summary>
    public required string? FormulaText { get; set; }

    public required string? Title { get; set; }
    public required bool IsSqlMode { get; set; }
    public required bool IsVariable { get; set; }
}
