namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

/// <summary>
/// The results of <see cref="IASTNode"/>.CompareTo: whether two nodes coincide. As in the nodes that return the
/// numbers directly (e.g. AggregationFunctionASTNode tests Statement.CompareTo(...) == 1), 1 means the nodes coincide
/// and 0 that they do not.
/// </summary>
public static class CoincidenceResult
{
    public new const int Equals = 1;

    public const int NotEquals = 0;
}
