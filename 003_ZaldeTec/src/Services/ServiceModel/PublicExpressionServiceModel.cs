namespace ZaldeTec.Services.ServiceModel;

public sealed record PublicExpressionServiceModel
{
    /// <summary>
    /// Not required: a new public expression gets both ids when it is stored.
    /// </summary>
    public int ExpressionPublicReferenceId { get; set; }

    public int ExpressionId { get; set; }

    public required int ApplicationId { get; set; }

    /// <summary>
    /// Required yet nullable: every initializer must assign it, even if only null.
    /// </summary>
    public required string? FormulaText { get; set; }

    public required string? Title { get; set; }
    public required bool IsSqlMode { get; set; }
    public required bool IsVariable { get; set; }
}
