/*
 * Represents a string-concatenation aggregate: a string entity joined over an optional set
 * expression. It can also take a total, a sort weight with a sort type, a delimiter node and a
 * distinct flag. The constructor always attaches the string argument and attaches each optional
 * part only when it is non-null. Traversal visits the parts in the same order they were attached.
 * Coincidence works through hashes: two nodes coincide when their whole-subtree hashes match, and
 * those hashes depend on the flags mixed in here.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class ConcatAggregationFunctionASTNode : ExpressionASTNode
{
    /// <summary>
    /// Optional parts are assigned only inside the null checks below, so any of these may stay null
    /// after construction.
    /// </summary>
    public readonly AggregateStatementsASTNode SetExpression;
    public readonly SimpleEntityASTNode StringArgument;
    public readonly TotalASTNode Total;
    public readonly SimpleEntityASTNode SortWeight;
    public readonly ConfigSortType? SortType;
    public readonly IASTNode Delimiter;
    public readonly bool Distinct;

    public ConcatAggregationFunctionASTNode(AggregateStatementsASTNode? setExpression,
        bool distinct, TotalASTNode total, SimpleEntityASTNode stringArgument, IASTNode delimiter,
        SimpleEntityASTNode sortWeight, ConfigSortType? sortType, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.ConcatAggregationFunction, startPositionSymbol)
    {
        StringArgument = stringArgument;
        SortType = sortType;
        Distinct = distinct;
        // The attach order is string argument, total, set expression, sort weight, then delimiter.
        // Access follows this same order.
        AddChild(StringArgument);
        if (total != null)
        {
            Total = total;
            AddChild(Total);
        }

        if (setExpression != null)
        {
            SetExpression = setExpression;
            AddChild(SetExpression);
        }

        if (sortWeight != null)
        {
            SortWeight = sortWeight;
            AddChild(SortWeight);
        }

        if (delimiter != null)
        {
            Delimiter = delimiter;
            AddChild(Delimiter);
        }
    }

    public override ASTNodeType GetASTNodeType() => ASTNodeType.Function;

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        StringArgument.Access(visitor);
        Total?.Access(visitor);
        SetExpression?.Access(visitor);
        SortWeight?.Access(visitor);
        Delimiter?.Access(visitor);
    }

    protected override ulong HashFields()
    {
        // Distinct is always mixed in. SortType is mixed in only when present, so a null sort type
        // leaves the hash as Distinct produced it. The sort type is hashed through its integer
        // value, so renumbering the enum changes the hashes.
        var hash = MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(Distinct)));
        if (SortType is not null)
        {
            hash = MixHash(hash, XxHash3.HashToUInt64(BitConverter.GetBytes((int)SortType.Value)));
        }

        return hash;
    }

    /// <summary>
    /// Coincides with another Concat whose own fields (Distinct, SortType) and children hash the same.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is ConcatAggregationFunctionASTNode otherClass &&
        otherClass.GetHashNodeWithChildren() == GetHashNodeWithChildren()
            ? CoincidenceResult.Equals
            : CoincidenceResult.NotEquals;
}
