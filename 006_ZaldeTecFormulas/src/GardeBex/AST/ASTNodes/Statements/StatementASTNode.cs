/*
 * Abstract base for statement nodes, tagged with the Statement node type and a statement kind. Its
 * hash starts from the int value of the kind, and FilterValuesAstNode mixes its include flag on
 * top of it.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public abstract class StatementASTNode : ASTNode
{
    protected StatementASTNode(StatementASTNodeEnum statementType, int startPositionSymbol)
        : base(TypeASTNodeEnum.Statement, startPositionSymbol)
        => StatementType = statementType;

    public StatementASTNodeEnum StatementType { get; }

    protected override ulong HashFields()
        => XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(StatementType)));
}
